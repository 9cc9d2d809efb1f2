/*
 * Defines a multi-column SharePoint field whose rendering control is a new
 * rauReadingCategoryInheritsFieldControl bound to this field by its internal name, and whose
 * validation rejects an empty value when the field is required.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Service.CustomFields
{
    public class rauReadingCategoryInheritsField : SPFieldMultiColumn
    {
        public rauReadingCategoryInheritsField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName) { }

        public rauReadingCategoryInheritsField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName) { }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                BaseFieldControl fieldControl = new rauReadingCategoryInheritsFieldControl(this);

                fieldControl.FieldName = InternalName;

                return fieldControl;
            }
        }

        public override string GetValidatedString(object value)
        {
            // A required field rejects null or a value whose string form is empty with "No List
            // selected"; any other value, and every value of an optional field, goes through base
            // validation.
            if (this.Required)
            {
                if (value == null || value.ToString().Equals(string.Empty))
                {
                    throw new SPFieldValidationException("No List selected");
                }
            }
            return base.GetValidatedString(value);
        }
    }
}
