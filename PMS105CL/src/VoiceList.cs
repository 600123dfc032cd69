using System;
using System.Collections.Generic;

namespace PMS105CL
{
    /// <summary>
    /// One prompt: the device voice id, the wave file the device plays, and the text shown on the
    /// LED display.
    /// </summary>
    public class VoiceNode
    {
        /// <summary>
        /// Device-side voice number. In voiceList it equals the entry's position in the list.
        /// </summary>
        public byte id;
        public String waveFileName;
        public String ledDispText;
        /// <summary>
        /// The matching VOICE enum member, for lookups by name instead of by number.
        /// </summary>
        public VOICE voice;
        /// <summary>
        /// Decimal text of id, for display or binding.
        /// </summary>
        public String ID { get { return String.Format("{0}", id); } }
        /// <summary>
        /// Read-only wrapper kept for binding. It returns the public field unchanged.
        /// </summary>
        public String WaveFileName { get { return waveFileName; } }
        public String LedDispText { get { return ledDispText; } }
    }

    /// <summary>
    /// Static table of every voice prompt the device knows.
    /// </summary>
    public class VoiceList
    {
        /// <summary>
        /// Instances carry no state. All data is in the static voiceList.
        /// </summary>
        public VoiceList()
        {
        }

        /// <summary>
        /// Ids run 0..80 without gaps and must stay in this order, since an id can be used as an
        /// index. Ids 0..20 are the numbers 0..20, ids 21..27 are the tens 30..90, and 28 and 29
        /// are hundred and thousand, so amounts can be spoken by composing entries. The wave file
        /// names must match the files stored on the device exactly, including case. The reserved
        /// entries at 79 and 80 have a leading space in both the file name and the text. Most file
        /// names do not match their prompt text, for example "minute.wav" is paired with "cent" and
        /// "SmallCar.wav" with "MPV", so look entries up by id or voice rather than by file name.
        /// Adding a prompt means appending it with the next id and a matching VOICE member.
        /// </summary>
        public static List<VoiceNode> voiceList = new List<VoiceNode>
        {
            new VoiceNode { id = 0, waveFileName = "0.wav", ledDispText = "0", voice = VOICE.n_0},
            new VoiceNode { id = 1, waveFileName = "1.wav", ledDispText = "1", voice = VOICE.n_1},
            new VoiceNode { id = 2, waveFileName = "2.wav", ledDispText = "2", voice = VOICE.n_2},
            new VoiceNode { id = 3, waveFileName = "3.wav", ledDispText = "3", voice = VOICE.n_3},
            new VoiceNode { id = 4, waveFileName = "4.wav", ledDispText = "4", voice = VOICE.n_4},
            new VoiceNode { id = 5, waveFileName = "5.wav", ledDispText = "5", voice = VOICE.n_5},
            new VoiceNode { id = 6, waveFileName = "6.wav", ledDispText = "6", voice = VOICE.n_6},
            new VoiceNode { id = 7, waveFileName = "7.wav", ledDispText = "7", voice = VOICE.n_7},
            new VoiceNode { id = 8, waveFileName = "8.wav", ledDispText = "8", voice = VOICE.n_8},
            new VoiceNode { id = 9, waveFileName = "9.wav", ledDispText = "9", voice = VOICE.n_9},
            new VoiceNode { id = 10, waveFileName = "10.wav", ledDispText = "10", voice = VOICE.n_10},
            new VoiceNode { id = 11, waveFileName = "11.wav", ledDispText = "11", voice = VOICE.n_11},
            new VoiceNode { id = 12, waveFileName = "12.wav", ledDispText = "12", voice = VOICE.n_12},
            new VoiceNode { id = 13, waveFileName = "13.wav", ledDispText = "13", voice = VOICE.n_13},
            new VoiceNode { id = 14, waveFileName = "14.wav", ledDispText = "14", voice = VOICE.n_14},
            new VoiceNode { id = 15, waveFileName = "15.wav", ledDispText = "15", voice = VOICE.n_15},
            new VoiceNode { id = 16, waveFileName = "16.wav", ledDispText = "16", voice = VOICE.n_16},
            new VoiceNode { id = 17, waveFileName = "17.wav", ledDispText = "17", voice = VOICE.n_17},
            new VoiceNode { id = 18, waveFileName = "18.wav", ledDispText = "18", voice = VOICE.n_18},
            new VoiceNode { id = 19, waveFileName = "19.wav", ledDispText = "19", voice = VOICE.n_19},
            new VoiceNode { id = 20, waveFileName = "20.wav", ledDispText = "20", voice = VOICE.n_20},
            new VoiceNode { id = 21, waveFileName = "30.wav", ledDispText = "30", voice = VOICE.n_30},
            new VoiceNode { id = 22, waveFileName = "40.wav", ledDispText = "40", voice = VOICE.n_40},
            new VoiceNode { id = 23, waveFileName = "50.wav", ledDispText = "50", voice = VOICE.n_50},
            new VoiceNode { id = 24, waveFileName = "60.wav", ledDispText = "60", voice = VOICE.n_60},
            new VoiceNode { id = 25, waveFileName = "70.wav", ledDispText = "70", voice = VOICE.n_70},
            new VoiceNode { id = 26, waveFileName = "80.wav", ledDispText = "80", voice = VOICE.n_80},
            new VoiceNode { id = 27, waveFileName = "90.wav", ledDispText = "90", voice = VOICE.n_90},
            new VoiceNode { id = 28, waveFileName = "100.wav", ledDispText = "Hundred", voice = VOICE.n_hundred},
            new VoiceNode { id = 29, waveFileName = "1000.wav", ledDispText = "Thousand", voice = VOICE.n_thousand},
            new VoiceNode { id = 30, waveFileName = "date.wav", ledDispText = " day left", voice = VOICE.day_left},
            new VoiceNode { id = 31, waveFileName = "minute.wav", ledDispText = "cent", voice = VOICE.cent},
            new VoiceNode { id = 32, waveFileName = "yuan.wav", ledDispText = "،ç ", voice = VOICE.dollar},
            new VoiceNode { id = 33, waveFileName = "welcome.wav", ledDispText = "Welcome", voice = VOICE.welcome},
            new VoiceNode { id = 34, waveFileName = "welinr.wav", ledDispText = "Pls press button for ticket", voice = VOICE.pls_press_button_for_ticket},
            new VoiceNode { id = 35, waveFileName = "thsout.wav", ledDispText = "Pls present your card", voice = VOICE.pls_present_your_card},
            new VoiceNode { id = 36, waveFileName = "readcdf.wav", ledDispText = "Valid until", voice = VOICE.valid_until_},
            new VoiceNode { id = 37, waveFileName = "cardbf.wav", ledDispText = "Card about to expiray", voice = VOICE.card_about_to_expiray},
            new VoiceNode { id = 38, waveFileName = "cardaf.wav", ledDispText = "Card exceed", voice = VOICE.card_exceed},
            new VoiceNode { id = 39, waveFileName = "cardear.wav", ledDispText = "Card not to valid start time", voice = VOICE.card_not_to_valid_start_time},
            new VoiceNode { id = 40, waveFileName = "readagain.wav", ledDispText = "Read card again", voice = VOICE.read_card_again},
            new VoiceNode { id = 41, waveFileName = "cardnuse.wav", ledDispText = "Invalid Card", voice = VOICE.invalid_card},
            new VoiceNode { id = 42, waveFileName = "cardloss.wav", ledDispText = "Loss card", voice = VOICE.loss_card},
            new VoiceNode { id = 43, waveFileName = "cardedat.wav", ledDispText = "Card expiry", voice = VOICE.card_expiry},
            new VoiceNode { id = 44, waveFileName = "entered.wav", ledDispText = "Card Re-Enter", voice = VOICE.card_re_enter},
            new VoiceNode { id = 45, waveFileName = "exited.wav", ledDispText = "Card Re-Exit", voice = VOICE.card_re_exit},
            new VoiceNode { id = 46, waveFileName = "charge.wav", ledDispText = "charge", voice = VOICE.charge},
            new VoiceNode { id = 47, waveFileName = "callin.wav", ledDispText = "call in", voice = VOICE.call_in},
            new VoiceNode { id = 48, waveFileName = "callout.wav", ledDispText = "call out", voice = VOICE.call_out},
            new VoiceNode { id = 49, waveFileName = "callbusy.wav", ledDispText = "busy voice", voice = VOICE.busy_voice},
            new VoiceNode { id = 50, waveFileName = "noanswer.wav", ledDispText = "No answer", voice = VOICE.no_answer},
            new VoiceNode { id = 51, waveFileName = "Errtime.wav", ledDispText = "Time error", voice = VOICE.time_error},
            new VoiceNode { id = 52, waveFileName = "exitsub.wav", ledDispText = "No enty right zone", voice = VOICE.no_enty_right_zone},
            new VoiceNode { id = 53, waveFileName = "entersub.wav", ledDispText = "No enter main zone", voice = VOICE.no_enter_main_zone},
            new VoiceNode { id = 54, waveFileName = "exitmain.wav", ledDispText = "No out main zone", voice = VOICE.no_out_main_zone},
            new VoiceNode { id = 55, waveFileName = "netfail.wav", ledDispText = "Net error", voice = VOICE.net_error},
            new VoiceNode { id = 56, waveFileName = "thsin.wav", ledDispText = "Pls Enter", voice = VOICE.pls_enter},
            new VoiceNode { id = 57, waveFileName = "thsouted.wav", ledDispText = "Thanks,Have a Nice Day!", voice = VOICE.thanks_have_a_nice_day},
            new VoiceNode { id = 58, waveFileName = "lessmey.wav", ledDispText = "Your store balance is short, only", voice = VOICE.your_store_balance_is_short_only},
            new VoiceNode { id = 59, waveFileName = "nordcard.wav", ledDispText = "System prohibit read card", voice = VOICE.system_prohibit_read_card},
            new VoiceNode { id = 60, waveFileName = "notwork.wav", ledDispText = "System prohibit working", voice = VOICE.system_prohibit_working},
            new VoiceNode { id = 61, waveFileName = "insertcard.wav", ledDispText = "Pls Insert Card", voice = VOICE.pls_insert_card},
            new VoiceNode { id = 62, waveFileName = "chargeagain.wav", ledDispText = "Not Pay! Pls Pay At Autopay Station.", voice = VOICE.not_pay_pls_pay_at_autopay_station},
            new VoiceNode { id = 63, waveFileName = "takein.wav", ledDispText = "Pls Take Your Card", voice = VOICE.pls_take_your_card},
            new VoiceNode { id = 64, waveFileName = "lestmey.wav", ledDispText = "Store balance", voice = VOICE.store_balance},
            new VoiceNode { id = 65, waveFileName = "pay.wav", ledDispText = "Pay", voice = VOICE.pay},
            new VoiceNode { id = 66, waveFileName = "readOK.wav", ledDispText = "read OK", voice = VOICE.read_ok},
            new VoiceNode { id = 67, waveFileName = "Motorcycle.wav", ledDispText = "Motorcycle", voice = VOICE.motorcycle},
            new VoiceNode { id = 68, waveFileName = "SmallCar.wav", ledDispText = "MPV", voice = VOICE.mpv},
            new VoiceNode { id = 69, waveFileName = "MiddleCar.wav", ledDispText = "Truck", voice = VOICE.truck},
            new VoiceNode { id = 70, waveFileName = "BigCar.wav", ledDispText = "Trailer", voice = VOICE.trailer},
            new VoiceNode { id = 71, waveFileName = "SpuCar.wav", ledDispText = "Supper car", voice = VOICE.supper_car},
            new VoiceNode { id = 72, waveFileName = "PreDefCar.wav", ledDispText = "PreDef car", voice = VOICE.predef_car},
            new VoiceNode { id = 73, waveFileName = "NoAuthEnter.wav", ledDispText = "No right in", voice = VOICE.no_right_in},
            new VoiceNode { id = 74, waveFileName = "and.wav", ledDispText = "and", voice = VOICE.and},
            new VoiceNode { id = 75, waveFileName = "WatchCard.wav", ledDispText = "Need Make Sure", voice = VOICE.need_make_sure_},
            new VoiceNode { id = 76, waveFileName = "OperateCard.wav", ledDispText = "Operate Card", voice = VOICE.operate_card},
            new VoiceNode { id = 77, waveFileName = "ChsCarType.wav", ledDispText = "Choose Car Type", voice = VOICE.choose_car_type},
            new VoiceNode { id = 78, waveFileName = "takecard.wav", ledDispText = "Pls hand in you card", voice = VOICE.pls_hand_in_you_card},
            new VoiceNode { id = 79, waveFileName = " reserved1.wav", ledDispText = " reserved1", voice = VOICE.reserved1},
            new VoiceNode { id = 80, waveFileName = " reserved2.wav", ledDispText = " reserved2", voice = VOICE.reserved2}
        };
    }
}
