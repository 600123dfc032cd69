/*
 * Supplies a plate number for a card. It returns the stored plate of a member or card when one is
 * known; otherwise it generates a plate and copies a sample image into the plate folder. It also
 * checks the letters-bar-digits text format.
 */
using PMS105CL.Provider.DAL;
using PMS105CL.Provider.Nodes;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


using static WebSocketSharp.Ext;

namespace PMS105CL
{
    public class Plate
    {
        public static string ReadPlateNumber(CardNode card)
        {
            return RandomPlate(card);
        }
        /// <summary>
        /// The match is not anchored: it succeeds if any part of the text has optional single
        /// letters, each followed by a space, then "| " and digits, as in the generated "X Y Z |
        /// 200" form. Null or empty input is rejected first.
        /// </summary>
        public static bool IsCorrectPlateFormat(string plate)
        {
            Regex regExpr = new Regex("(([a-zA-Zدجحخهعغفقثصضذشسيبلاتنمكطظزوةىرؤءئإأآـ]{1} )*?)\\| ([0-9]+)");
            return !(plate.IsNullOrEmpty()) && regExpr.Match(plate).Success;
        }
        private static string RecognizePlate(CardNode card)
        {
            return "";
        }

        /// <summary>
        /// A new card always gets a generated plate. Otherwise the member's plate is used, then the
        /// stored card's plate, with generation as the last resort.
        /// </summary>
        private static string RandomPlate(CardNode card)
        {
            if (card.IsNew)
            {
                return Random(card.card);
            }

            
            SQLiteMemberProvider SQLiteMP = new SQLiteMemberProvider();
            MemberNode memberNode = SQLiteMP.GetMemberByCard(card.card);
            if (!memberNode.IsNew)
            {
                return memberNode.plate;
            }

            SQLiteCardProvider SQLiteCP = new SQLiteCardProvider();
            CardNode cardNode = SQLiteCP.GetCardByID(card.card, 0);
            if (cardNode != null)
            {
                return cardNode.plate;
            }

            return Random(card.card);
        }

        /// <summary>
        /// One random value picks the image, the letter set and the digits. E.g. 200 copies
        /// Catalog\013.jpg (200 % 17 = 13) to &lt;card&gt;.jpg, overwriting any existing file. It
        /// then returns the fifth letter set (200 % 7 = 4) with "200"; D3 pads small values such as
        /// 5 to "005".
        /// </summary>
        private static string Random(uint card)
        {
            string[] plateLetters = new string[]
            {
                "ب ط ل",
                "ر ع د",
                "أ س د",
                "ف ه د",
                "ش م س",
                "ق م ر",
                "ب ر ق"
            };
            var rnd = Common.GetRandomByte();
            string plateSrc = string.Format("Catalog\\{0:D3}.jpg", rnd % 17);
            plateSrc = Path.Combine(Common.agentPlateFolderPath, plateSrc);

            string plateDst = string.Format("{0}.jpg", card);
            plateDst = Path.Combine(Common.agentPlateFolderPath, plateDst);

            File.Copy(plateSrc, plateDst, true);

            return string.Format("{0} | {1:D3}", plateLetters[rnd % plateLetters.Count()], rnd);
        }
    }
}
