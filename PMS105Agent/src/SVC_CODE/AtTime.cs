/*
 * Parses hour:minute times for the job scheduler from one string that lists them.
 */
namespace PMS105Agent.SVC_CODE
{
  using System;
  using System.Collections.Generic;
  using PMS105CL;

  public class AtTime
  {
    public int h;
    public int m;

    /// <summary>
    /// No zero padding: 7:05 reads "7:5".
    /// </summary>
    public string Text => this.h.ToString() + ":" + this.m.ToString();

    public AtTime(string at)
    {
      // The 5:30 defaults remain for any field not parsed. "7" gives 7:30, since reading parts[1]
      // throws after the hour is set, and "x:15" gives 5:30.
      this.h = 5;
      this.m = 30;
      try
      {
        string[] parts = at.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        this.h = int.Parse(parts[0]);
        this.m = int.Parse(parts[1]);
      }
      catch (Exception ex)
      {
        SimpleLog.Log(ex);
      }
    }

    public static List<AtTime> Factory(string atArr)
    {
      var times = new List<AtTime>();
      foreach (string at in atArr.Split(new char[] { ',', ';', ' ', '|', '\t' }, StringSplitOptions.RemoveEmptyEntries))
      {
        times.Add(new AtTime(at));
      }
      return times;
    }
  }
}
