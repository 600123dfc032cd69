/*
 * Lists voice prompts with implicit, consecutive values starting at 0: spoken number parts first,
 * then money words, then messages, then vehicle types, with reserved entries at the end. No member
 * sets its own value, so adding, removing or reordering any member shifts the value of every
 * member after it.
 */
namespace PMS105CL
{
    public enum VOICE
    {
        n_0, n_1, n_2, n_3, n_4, n_5, n_6, n_7, n_8, n_9,                       // 0,1,2,3,4,5,6,7,8,9 
        n_10, n_11, n_12, n_13, n_14, n_15, n_16, n_17, n_18, n_19,             // 10,11,12,,13,14,15,16,17,18,19
        /// <summary>
        /// Each ten has only one member after n_19, so n_20 is 20 but n_30 is 21 and n_90 is 27. A
        /// cast such as (VOICE)30 gives day_left, not n_30.
        /// </summary>
        n_20, n_30, n_40, n_50, n_60, n_70, n_80, n_90,                         // 20,30,40,50,60,70,80,90

        /// <summary>
        /// n_hundred takes value 28 and n_thousand 29, right after n_90.
        /// </summary>
        n_hundred, n_thousand,      
        day_left, cent, dollar, 
        
        welcome,                        // 欢迎光临
        pls_press_button_for_ticket,    // 请按键取票
        pls_present_your_card,          // 请刷卡

        valid_until_,                   // 会员到期
        card_about_to_expiray,          // 过期请提前充值


        card_exceed,                    // 已超出免费时间
        card_not_to_valid_start_time,   // 卡未到有效时间
        read_card_again,                // 请再刷一次
        invalid_card,                   // 无效卡
        loss_card,                      // 挂失卡
        card_expiry,                    // 卡过期

        card_re_enter,                  // 卡已入场
        card_re_exit,                   // 卡已出场
        charge,                         // 收费
        
        call_in,                        // 来电忙
        call_out,                       // 无应答
        busy_voice,                     // 请重试
        no_answer,                      // 再过xX分钟重试
        time_error,                     // 无法启动此计时功能
        no_enty_right_zone,             // 不允许进入该通道
        no_enter_main_zone,             // 入口区不允许停车
        no_out_main_zone,               // 出口区不允许停车

        net_error,                      // 网络异常
        pls_enter,                      // 请入场
        thanks_have_a_nice_day,         // 再见


        your_store_balance_is_short_only,   // 您的储值余额只有xXX元
        system_prohibit_read_card,          // 系统禁止读卡
        system_prohibit_working,            // 系统禁止工作
        pls_insert_card,                    // 请插入卡
        not_pay_pls_pay_at_autopay_station, // 未完成缴费，请到自动缴费机缴费
        pls_take_your_card,                 // 请拿好您的卡
        store_balance,                        // 储值余额
        pay,                                 // 交费
        read_ok,                             // 读卡成功

        motorcycle,
        mpv,
        truck,
        trailer,
        supper_car,

        predef_car,

        no_right_in,
        and,

        need_make_sure_,

        operate_card,

        choose_car_type,
        pls_hand_in_you_card,


        /// <summary>
        /// The two reserved members close the list, so any prompt added before them changes their
        /// values.
        /// </summary>
        reserved1, reserved2
    }
}
