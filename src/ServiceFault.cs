/*
 * Carries an exception's type, message and call stack as three strings. Under [DataContract], only
 * the [DataMember] properties are serialized, and each passes straight to its private field with
 * no checks, so null or any text goes through unchanged.
 */
using System;
using System.Runtime.Serialization;

namespace Zenvera.Service
{
    [DataContract]
    public class ServiceFault
    {
        private String exceptionType;
        private String exceptionMessage;
        private String exceptionCallStack;

        [DataMember]
        public String ExceptionType
        {
            get { return exceptionType; }
            set { exceptionType = value; }
        }

        [DataMember]
        public String ExceptionMessage
        {
            get { return exceptionMessage; }
            set { exceptionMessage = value; }
        }

        [DataMember]
        public String ExceptionCallStack
        {
            get { return exceptionCallStack; }
            set { exceptionCallStack = value; }
        }
    }
}
