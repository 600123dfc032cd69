namespace PMS105CL
{
    /// <summary>
    /// Result codes and call defaults of the controller SDK calls.
    /// </summary>
    public class PMS105
    {
        public enum ERROR_NUMBER
        {
            SUCCESS = API.TCP102_ERR.OK,
            UKNOWN = API.TCP102_ERR.NONE
        }

        /// <summary>
        /// The dwUser value given to the SDK and echoed in every callback.
        /// </summary>
        public const uint PRIORITY_FIRST = 1;
        public const uint SEQ_FIRST = 1;
        public const uint TIME_OUT_DEFAULT_IN_SECOND = 3;
    }
}
