/*
 * An exception that carries an HWFaultName and a message; the constructor also passes faultMessage
 * to the base class, so Message starts equal to FaultMessage.
 */
using System;

namespace JalviRix.fault
{
    public class HWFaultException : System.ApplicationException
    {

        public HWFaultName FaultName { get; set; }
        public string FaultMessage { get; set; }

        /**
            * message：这个异常信息，与传递进来第二个参数相同
            */
        public HWFaultException(HWFaultName faultName, string faultMessage)
            : base(faultMessage)
        {
            this.FaultName = faultName;
            this.FaultMessage = faultMessage;
        }

    }
}
