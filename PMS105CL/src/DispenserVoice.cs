namespace PMS105CL
{
    /// <summary>
    /// The prompts the dispenser plays; each is the VOICE prompt of that meaning.
    /// </summary>
    public enum Voice
    {
        WELCOM = (int)VOICE.welcome,
        PRSS_BUTTON = (int)VOICE.pls_press_button_for_ticket,
        VISITOR_WLCM_G = (int)VOICE.pls_press_button_for_ticket,
        FULL = (int)VOICE.no_right_in,
        PLATE_NOT_FOUND = (int)VOICE.no_right_in,
        INVALID_CARD = (int)VOICE.invalid_card,
        CANT_ENTER_SUBS_TWICE = (int)VOICE.card_re_enter,
        CANT_LEAVE_SUBS_TWICE = (int)VOICE.card_re_exit,
        CANT_LEAVE_TWICE = (int)VOICE.card_re_exit,
        DONE = (int)VOICE.read_ok,
        GOODBYE = (int)VOICE.thanks_have_a_nice_day
    }
}
