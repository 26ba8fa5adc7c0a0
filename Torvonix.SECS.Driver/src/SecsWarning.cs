/*
 * Holds an immutable warning text and numeric code, created only inside this assembly, with
 * ToString giving "WarningCode:5, WarningText:…".
 */
namespace Torvonix.SECS.Driver
{
    public class SecsWarning
    {
        string errText;
        int errCode;

        internal SecsWarning(string text, int code)
        {
            errText = text;
            errCode = code;
        }


        public string ErrorText
        {
            get { return errText; }
        }
        public int ErrorCode
        {
            get { return errCode; }
        }
        public override string ToString()
        {
            return "WarningCode:" + errCode + ", WarningText:" + ErrorText;
        }
    }
}
