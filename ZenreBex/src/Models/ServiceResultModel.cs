/*
 * Outcome of a send call: State is the code that the revocation SendToReg branches on (0 to 3),
 * with message text and details alongside it.
 */
using System;

namespace ZenreBex.Models
{
    public class ServiceResultModel
    {
        public int State
        {
            set;
            get;
        }
        public String Message
        {
            set;
            get;
        }
        public String MessageDetails
        {
            set;
            get;
        }
    }
}
