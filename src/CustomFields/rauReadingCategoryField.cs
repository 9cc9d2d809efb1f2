using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


namespace Zenvera.Service.CustomFields
{
    /// <summary>
    /// Multi-column field whose rendering goes through rauReadingCategoryFieldControl.
    /// </summary>
    public class rauReadingCategoryField : SPFieldMultiColumn
    {
        public rauReadingCategoryFieldControl _FieldControl;

        public rauReadingCategoryField(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public rauReadingCategoryField(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public override BaseFieldControl FieldRenderingControl
        {
            get
            {
                // Each access builds a new control, bound to this field by internal name.
                BaseFieldControl baseField = new rauReadingCategoryFieldControl(this);

                baseField.FieldName = InternalName;
                return baseField;
            }
        }

        public override string GetFieldValueAsText(object value)
        {
            // A null value returns null; any non-string value throws InvalidCastException.
            return (string)value;
        }

        public override String GetValidatedString(Object value)
        {
           
            // A value that is not an SPFieldMultiColumnValue, such as the plain string form, goes
            // to base validation as it is.
            return base.GetValidatedString(value);
        }
    }
}
