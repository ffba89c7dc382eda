/*
 * Base for parsed terminal responses. TransactionType is static, so every instance shares one
 * value.
 */
namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    public class BaseResponse
    {
        #region Properties

        public static string TransactionType { get; set; }
         
        #endregion

        #region Constructor

        public BaseResponse()
        {
            
        }

        #endregion
    }
}
