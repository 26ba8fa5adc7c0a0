namespace Torvonix.SECS.Driver
{
    /// <summary>
    /// the class to hold Error received from SECSDriver
    /// </summary>
    public class SecsError
    {
        #region Fields
        private string errText;

        private int errCode;
        #endregion

        /// <summary>
        /// Created only inside this assembly; callers read the code and text and cannot build their
        /// own errors.
        /// </summary>
        internal SecsError(string text, int code)
        {
            errText = text;
            errCode = code;
        }

        #region Accessors

        /// <summary>
        /// Return the text description of the SECSError
        /// </summary>
        public string ErrorText
        {
            get { return errText; }
        }

        /// <summary>
        /// Return the erorcode of the SECSError
        /// </summary>
        public int ErrorCode
        {
            get { return errCode; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Return the description of the class SECS Error
        /// </summary>
        /// <returns>return errorCode and error text</returns>
        public override string ToString()
        {
            // Used in log lines, so keep the "ErrorCode:" and "ErrText:" labels stable if anything
            // parses them.
            return "ErrorCode:" + errCode + ", ErrText:" + ErrorText;
        }
        #endregion
    }
}
