/*
 * Turns trace failures into exceptions. LogUsage adds it to Trace.Listeners, and each Fail call
 * logs the message, detail and current stack through Common.CentralLogging and then throws that
 * same exception to the caller.
 */
using AppCompleteGenericCommon;
namespace AppCompleteGeneric.admin
{
    // Tracelistener att sätta till https://www.msdn.com/en-us/library/system.diagnostics.tracelistener.aspx?f=255&MSPPError=-2147217396
    // om man vill ha assertions throwa exceptions
    public class ThrowListener : System.Diagnostics.TextWriterTraceListener
    {
        public override void Fail(string message)
        {
            Fail(message, "");
        }
        public override void Fail(string message, string detailMessage)
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            System.Exception e = new System.Exception("DEBUG.ASSERT.ISSUE " + message + "\r\n" + detailMessage + "\r\n" + st.ToString());
            Common.CentralLogging("DEBUG.ASSERT.ISSUE\r\n", e);
            throw e;

        }
    }
}
