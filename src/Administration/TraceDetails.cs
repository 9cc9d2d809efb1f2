/*
 * Holds the tracing settings for one type: diagnostic area, category, the traced Type and its full
 * name, plus an email title, a depth and an initialised flag. The constructor fills area,
 * category, type and type name. Depth starts at zero, Initialised at false and EmailTitle at a
 * fixed text until callers set them through the plain get/set properties. TypeName is copied once,
 * so replacing Type later does not change it.
 */
using System;

namespace Zenvera.Service.Administration
{
    public class TraceDetails
    {
        private string _category;
        private string _diagnosticArea;
        private string _TypeName;
        private Type _type;
        private int _depth;
        private string _emailTitle = "SPContext.Current == null";
        private bool _initialised;

        public string Category
        {
            get
            {
                return _category;
            }
            set
            {
                _category = value;
            }
        }

        public string DiagnosticArea
        {
            get
            {
                return _diagnosticArea;
            }
            set
            {
                _diagnosticArea = value;
            }
        }

        public string TypeName
        {
            get
            {
                return _TypeName;
            }
            set
            {
                _TypeName = value;
            }
        }

        public Type Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public string EmailTitle
        {
            get
            {
                return _emailTitle;
            }
            set
            {
                _emailTitle = value;
            }
        }
        public int Depth
        {
            get
            {
                return _depth;
            }
            set
            {
                _depth = value;
            }
        }

        public bool Initialised
        {
            get
            {
                return _initialised;
            }
            set
            {
                _initialised = value;
            }
        }

        public TraceDetails(string diagnosticArea, string category, Type type)
        {
            _diagnosticArea = diagnosticArea;
            _category = category;
            _type = type;
            // type must not be null: reading FullName on it throws NullReferenceException before
            // the object is built.
            TypeName = type.FullName;
        }
    }
}
