/*
 * Connects the controller SDK to the agent. Init starts the native library on the configured
 * server IP and registers nine callbacks, and Stop exits it. The IO state, card number and IC card
 * callbacks pass their messages to Dispenser, which raises the events the agent forwards. The
 * write-return, entry, exit, ID record, barcode and serial callbacks only log. The service runs
 * MigrateDB before reading the licence, and runs Init only once the licence is active and the
 * server port is free.
 */
namespace PMS105Agent.SVC_CODE
{
  using System;
  using PMS105CL;
  using static PMS105CL.API;
  using PMS105CL.Provider;
  using WebSocketSharp;

  public class PMSServer
  {
    /// <summary>
    /// Never assigned here; the callback delegates passed in Init are not held by any field.
    /// </summary>
    private PMS105CL.API.CALLBACK_FUN fun;
    public WSCashierHandler CashierHandler = new WSCashierHandler();
    public void Init()
     {
      // The SDK is initialised with the configured server IP; the callbacks are registered last,
      // once the library is ready.
      SDK.GetHostIP(Dispenser.config.serverIP);
      SDK.InitDLL(Dispenser.config.serverIP);
      // Each argument is a new delegate over an instance method. They are given in the order
      // InitCallBack takes them: card number, IC read, IC write return, entered, exited, ID
      // record, barcode, IO state and serial data.
      SDK.InitCallBack(new ReadedCardNumber(this.fReadedCardNumber), new ReadedICCard(this.fReadedICCard), new WriteICReturn(this.fWriteICReturn), new EnteredICCard(this.fEnterICCard), new ExitedICCard(this.fExitedICCard), new CtrUploadIDRecord(this.fCtrUploadIDRecord), new CtrUploadBarCode(this.fCtrUploadBarCode), new CtrUploadIOState(this.fCtrUploadIOState), new CtrUploadRS232Data(this.fCtrUploadRS232Data));
      SimpleLog.Log($"PMS Server started on ({Dispenser.config.serverIP}:{Dispenser.config.serverPort}).");
    }

    /// <summary>
    /// OnStop calls this before closing the websocket sessions, so the SDK stops raising callbacks
    /// before their forwarding channels go away.
    /// </summary>
    public void Stop() => SDK.DllExit();

    /*****************************************************************************************/
    /******************************upload IO state  Events Triggered*************************/
    /*****************************************************************************************/
    public void fCtrUploadIOState(uint dwUser, ref IO_STATE_MSG p_io_state_msg)
    {
      // IO states, card numbers and IC cards are passed on to Dispenser, which raises the events
      // hooked by the agent; the other callbacks only log.
      Dispenser.ProcessIOState(p_io_state_msg);
    }

    public void fReadedCardNumber(uint dwUser, ref CARD_NUMBER_MSG p_card_msg)
    {
      // The message is passed by ref, so Dispenser works on this callback's parameter variable
      // rather than on a separate copy.
      Dispenser.ProcessCardNumber(ref p_card_msg);
    }

    public void fReadedICCard(uint dwUser, ref IC_CARD_MSG p_ic_card_msg)
    {
      // Passed by ref for the same reason as the card-number message.
      Dispenser.ProcessIcCard(ref p_ic_card_msg);
    }

    public void fWriteICReturn(uint dwUser, ref WRITE_IC_RETURN p_write_ic_return)
    {
      // Logs the reader ID and the write state separated by "||". Nothing is sent to Dispenser.
      SimpleLog.Log("Write IC CARDS - the returned data is【IC卡：" + p_write_ic_return.ReaderID.ToString() + "||" + p_write_ic_return.WriteState.ToString() + "】");
    }

    public void fEnterICCard(uint dwUser, ref ENTERED_IC_CARD_MSG p_entered_ic_msg)
    {
      // CardID uses ?., so a null card ID adds empty text instead of throwing.
      SimpleLog.Log("IC card entry information - the returned data is【" +
                                                   p_entered_ic_msg.ReaderID + "||" +
                                                   p_entered_ic_msg.CardID?.ToString() + "||卡类型" +
                                                   p_entered_ic_msg.CardType.ToString() + "】");
    }

    public void fExitedICCard(uint dwUser, ref EXITED_IC_CARD_MSG p_exited_ic_msg)
    {
      // CardID, EnterTime and ExitTime each use ?., so any null field adds empty text instead of
      // throwing.
      SimpleLog.Log("IC card entry information - the returned data is【" +
                                                   p_exited_ic_msg.ReaderID + "||" +
                                                   p_exited_ic_msg.CardID?.ToString() + "||卡类型：" +
                                                   p_exited_ic_msg.CardType.ToString() + "||入场时间：" +
                                                   p_exited_ic_msg.EnterTime?.ToString() + "||出场时间：" +
                                                   p_exited_ic_msg.ExitTime?.ToString() + "】");
    }

    public void fCtrUploadIDRecord(uint dwUser, ref ID_CARD_RECORD_MSG p_id_record_msg)
    {
      SimpleLog.Log("The test controller uploads the offline record - the returned data is【" +
                                                   p_id_record_msg.CardID?.ToString() + "||类型：" +
                                                   p_id_record_msg.CardType.ToString() + "】");
    }

    /*****************************************************/
    /********The controller returns the barcode information read/*******/
    /*****************************************************/
    public void fCtrUploadBarCode(uint dwUser, ref BAR_CODE_MSG p_bar_code_msg)
    {
      // Only the fact that a barcode arrived is logged. None of the message's fields are written.
      SimpleLog.Log("The controller returns the barcode information read ");
    }

    public void fCtrUploadRS232Data(
      uint dwUser,
      ref RS232_RECEIVED_DATA_MSG p_rs232_msg)
    {
      // A null RevData adds empty text after the reader number.
      SimpleLog.Log("The controller uploads the data received by the serial port -- the data returned is【" +
                                                   p_rs232_msg.ReaderNum + "||" + p_rs232_msg.RevData?.ToString() + "】");
    }

    /// <summary>
    /// Migration failures are logged and swallowed so startup continues with the existing schema.
    /// </summary>
    public void MigrateDB()
    {
      SimpleLog.Log("PMS105Server.MigrateDB.");
      try
      {
        // Builds a new provider on each call, and that provider performs the migration.
        new SQLiteUserProvider().MigrateDB();
      }
      catch (Exception ex)
      {
        SimpleLog.Log(ex);
      }
    }
  }
}
