/*
 * Defines a multi-column SharePoint field rendered by
 * rauReadingCategoryShadowItemSelectFieldControl; each read of FieldRenderingControl builds a new
 * control tied to the field's internal name, and a required field is checked for emptiness before
 * base validation.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Service.CustomFields
{
    public class rauReadingCategoryShadowItemSelectField : SPFieldMultiColumn
    {
        public rauReadingCategoryShadowItemSelectField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName) { }

        public rauReadingCategoryShadowItemSelectField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName) { }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // The field instance goes to the control's constructor, and FieldName is set to
                // InternalName, the key by which SharePoint binds a field control to its column.
                BaseFieldControl fieldControl = new rauReadingCategoryShadowItemSelectFieldControl(this);

                fieldControl.FieldName = InternalName;

                return fieldControl;
            }
        }

        /// <summary>
        /// Only a required field rejects a missing value or an empty string here; every other
        /// value goes to base validation unchanged.
        /// </summary>
        public override string GetValidatedString(object value)
        {
            if (this.Required)
            {
                if (value == null || value.ToString().Equals(string.Empty))
                {
                    // The message is the same one the inherits field uses for an empty required
                    // value.
                    throw new SPFieldValidationException("No List selected");
                }
            }
            return base.GetValidatedString(value);
        }
    }
}
