/*
 * Holds client-side defaults as public fields with initial values: screen and printer names, a
 * gate id, three invoice header lines, the server address, port and service path, the dispenser
 * list and a period in days.
 */
namespace PMS105CL
{
    public class ClientConfig
    {
        ///default setting
        public string defaultScreenId = "D16-D22-A250C";
        public string printerName = "XP-80C";

        public int cashierGateId = -1;
        public string invLine1 = "موقف السيارات المركزي";
        public string invLine2 = "للمحطة الرئيسية";
        public string invLine3 = "فاتورة ركن سيارة";

        public string serverIP = "203.0.113.9";
        public string pmsPort = "8088";
        public string pmsSvc = "/pms";

        public string dispensers = "Gate_0:Entrance:203.0.113.170, Gate_1:Entrance:203.0.113.171, Gate_2:Exit:203.0.113.172, Gate_3:Exit:203.0.113.173";
        public int excelPeriodInDays = 3;
    }
    
}
