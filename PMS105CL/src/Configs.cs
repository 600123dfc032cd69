using System.Collections.Generic;
using System.IO;

namespace PMS105CL
{
    /// <summary>
    /// The dispenser and the screen settings, kept together in one configs file.
    /// </summary>
    public class PMSConfigs
    {
        public DispenserConfig dispenser = new DispenserConfig();
        public D16ScreenConfig screen = new D16ScreenConfig();
    }

    /// <summary>
    /// Loads and saves Dispenser.config and D16Screen.config for the agent or the client side, and
    /// hands the dispenser's shift prices to the tariff.
    /// </summary>
    public class Configs
    {
        static bool isAgentSide = true;

        static string FilePath => isAgentSide ? Common.agentConfigsFilePath : Common.clientConfigsFilePath;

        static List<System.Type> Knowns => Serializer<PMSConfigs>.typesList;

        public static void Load(bool isAgent)
        {
            isAgentSide = isAgent;
            if (File.Exists(FilePath))
            {
                SimpleLog.Log("Load configs file " + FilePath);
                Apply(Serializer<PMSConfigs>.Parse(File.ReadAllText(FilePath), Knowns).data);
            }
            else
            {
                SimpleLog.Log("Init configs file " + FilePath);
                Save();
            }
            Tariff.Load(isAgent);
            Tariff.SetCustomTariffs(Dispenser.config, isAgent);
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, get());
        }

        public static string get()
        {
            var s = new Serializer<PMSConfigs>();
            s.data = new PMSConfigs() { dispenser = Dispenser.config, screen = D16Screen.config };
            return s.ToJson(Knowns);
        }

        public static string set(string json)
        {
            Apply(Serializer<PMSConfigs>.Parse(json, Knowns).data);
            Tariff.SetCustomTariffs(Dispenser.config, isAgentSide);
            return "ok";
        }

        static void Apply(PMSConfigs configs)
        {
            Dispenser.config = configs.dispenser;
            D16Screen.config = configs.screen;
        }
    }
}
