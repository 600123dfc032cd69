/*
 * Numbers card actions, Arabic-named twins with the same values, and card machines: readers 1 to 4
 * and issuers 65 to 68.
 */
namespace PMS105CL.Provider.Nodes
{
        public enum CARD_ACTIONS {ENTER=1, PAY=2, EXIT=3, SUBSCRIBE=4 ,UNPAY=5 }
        public enum CARD_ARBIC_ACTIONS {دخول = 1,سداد = 2,خروج = 3,اشتراك = 4, استرجاع = 5}

        public enum CARD_MACHINE {Reader1 = 1,Reader2=2, Reader3, Reader4,  
                                    ISSUER1 = 65, ISSUER2 , ISSUER3, ISSUER4 }
  
}
