/*
 * Prices a parking ticket from the time encoded in its card number up to now, using per-weekday
 * shift price lines plus a sleepover fine. CalcTicketCostByCard checks the free allowance and
 * optionally rounds the stay up to whole hours. GenerateTimeSlots then splits the stay into
 * per-shift slots and counts midnights. Either CalcByFirstSlotCost or CalcSlotCost prices those
 * slots. All settings are static and shared. The static constructor loads them from the client
 * file, and Save and Load move them through TariffData as JSON.
 */
using PMS105CL.Provider.Nodes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace PMS105CL
{
    public class Tariff
    {
        /// <summary>
        /// Keyed by the en-US "ddd" day name, such as "Mon", which GenerateTimeSlots looks up. Each
        /// list holds that day's shift lines in time order, and SetCustomTariffs indexes entries 0
        /// to 2 of every list.
        /// </summary>
        public static Dictionary<string, List<TariffLine>> Tariffs { get; set; }
        /// <summary>
        /// Fixes day names and the date format and parse round trip to en-US, whatever the machine
        /// culture.
        /// </summary>
        public static CultureInfo cultureInfo = new CultureInfo("en-US");
        /// <summary>
        /// Fine added for each counted day boundary crossed, up to MaxFinDays of them.
        /// </summary>
        public static double SleepoverFin { get; set; } = 500;
        /// <summary>
        /// Caps the fined days and also the number of day passes that produce slots, so with the
        /// default 1 only the first day's shifts are priced.
        /// </summary>
        public static double MaxFinDays { get; set; } = 1;
        /// <summary>
        /// Minutes after entry during which the ticket costs nothing.
        /// </summary>
        public static int AllowanceFreeMin { get; set; } = 15;
        public static bool CalcFrectionAnHour { get; set; } = true;
        /// <summary>
        /// Not part of TariffData, so Save does not write it and Load does not restore it; only
        /// SetCustomTariffs changes it.
        /// </summary>
        public static bool PayByFirstShift { get; set; } = true;

        /// <summary>
        /// Starts as the no-op sink; EnableLog swaps it between Log_Fake and Log_Real.
        /// </summary>
        static Action<string> Log = Log_Fake;
        /// <summary>
        /// Runs before first use of any static member, so settings come from the client file, which
        /// is created with defaults if absent.
        /// </summary>
        static Tariff() { Load(false); }

        public static TicketCost CalcTicketCostByNode(ActionNode ticket)
        {
            return CalcTicketCostByCard(ticket.card);
        }

        /// <summary>
        /// Returns an empty TicketCost inside the allowance; otherwise returns the whole-number
        /// cost including the fine, plus the fine alone. A caller-supplied log collects the full
        /// trace, which is how TestCard reads it.
        /// </summary>
        public static TicketCost CalcTicketCostByCard(uint card, System.Text.StringBuilder log = null)
        {
            log = log != null ? log : new StringBuilder();

            double cost = 0;

            double freeMin = AllowanceFreeMin;

            // Formatting and reparsing drops fractional seconds from the card's timestamp.
            DateTime start = DateTime.Parse(Common.datetime_from_identifier(card).ToString("MMM dd, yyyy  hh:mm:ss tt", cultureInfo), cultureInfo);
            DateTime end = GetNow();

            // Example: entry at 10:00 with 15 free minutes; at 10:14 the ticket is free, while at
            // 10:15 it is charged.
            if (start.AddMinutes(freeMin) > end)
            {
                log.AppendLine($" | Still in allowance period ({freeMin})min - Ticket: {card}, Start: {start}, End: {end}, cost: {cost}");
                return new TicketCost();
            }

            // Once the allowance is exceeded the free minutes are not deducted, so the whole stay
            // is charged.
            freeMin = 0;
            log.AppendLine($" | Ticket: {card}, Start: {start}, End: {end}");

            //CALC FRACTION

            if (CalcFrectionAnHour)
            {
                double minToCalc = (end - start).TotalMinutes;
                // Rounds elapsed minutes up to whole hours: 95 gives 60 + 60 = 120, while exactly
                // 120 stays 120.
                double minCalc = (int)(minToCalc / 60) * 60 + (minToCalc % 60 > 0 ? 60 : 0);

                end = start.AddMinutes(minCalc);
            }

            log.AppendLine($" | end:{end}, MaxFinDays: {MaxFinDays}, FinPolicy: {SleepoverFin}");

            //Calculate

            int daysPassed   = -1;
            var timeSlots    = GenerateTimeSlots(start, end, ref log, ref daysPassed);
            // Example: entry Mon 22:00 and exit Tue 01:00 gives two day passes, so daysPassed is
            // 1; with MaxFinDays 1 that is one fine of 500.
            int finDays      = Math.Min((int)MaxFinDays, daysPassed);
            double totalFin  = finDays * SleepoverFin;

            cost += totalFin;

            log.AppendLine($" | daysPassed: {daysPassed}, finDays: {finDays}, totalFin: {totalFin:F2}");

            if (PayByFirstShift)
            {
                // An empty slot list, for example when the start day has no tariff entry, adds
                // nothing beyond the fine.
                if (timeSlots.Count > 0)
                    cost += CalcByFirstSlotCost(timeSlots, ref freeMin, ref log);
            }
            else
            {
                int at = 0;
                foreach (var ts in timeSlots)
                {
                    log.AppendLine($" | calc.slot[{at++}]<prevCost: {cost:F2}>: ({ts.Day}), {ts.Start}, {ts.End}, -{freeMin}min");
                    cost += CalcSlotCost(ts.Day, ts.Start, ts.End, ref freeMin, ref log);
                }
            }

            log.AppendLine($" | totalCost: {cost:F2} -> {Math.Ceiling(cost)}");

            // The total is rounded up to a whole unit only after all slots and the fine are
            // summed.
            cost = Math.Ceiling(cost);
            Log.Invoke(log.ToString());
            return new TicketCost()
            {
                cost = cost,
                fin = totalFin,
                finReason = finDays < 1 ? FIN_REASON.NoN : FIN_REASON.SleepOver,
            };
        }

        /// <summary>
        /// Walks from start towards end one calendar day per pass, clipping the stay to each shift
        /// line of that day. It emits a slot per overlap while midnightsCounter is positive and
        /// leaves the number of passes minus one in daysPassed. The walk stops early at a day with
        /// no tariff entry.
        /// </summary>
        private static List<TimeSlot> GenerateTimeSlots(DateTime start, DateTime end, ref System.Text.StringBuilder log, ref int daysPassed)
        {
            List<TimeSlot> slots = new List<TimeSlot>();

            if (end < start)
                return slots;

            var current          = start;
            int midnightsCounter = Math.Max(0, (int)MaxFinDays);

            daysPassed = -1;
            while (end > current)
            {
                // First pass sets 0, so daysPassed counts midnights crossed rather than days
                // touched.
                daysPassed++;
                var day = current.ToString("ddd", cultureInfo);
                log.AppendLine($" | slot.day: {day}, current: {current}, midnights: {midnightsCounter}");

                if (!Tariffs.ContainsKey(day))
                    break;

                foreach (var p in Tariffs[day])
                {
                    var from      = p.Start;
                    // Moves the line's time of day onto the date being walked.
                    from          = new DateTime(current.Year, current.Month, current.Day, from.Hour, from.Minute, from.Second);
                    var upto      = p.End;
                    upto          = new DateTime(current.Year, current.Month, current.Day, upto.Hour, upto.Minute, upto.Second);
                    // Clamps the line to the part of the stay inside it; valid is false when the
                    // stay misses the line.
                    var slotStart = current > from ? current : from;
                    var upper     = end < upto ? end : upto;
                    var valid     = upper > slotStart;

                    log.AppendLine($" | slot.{(valid ? "Valid" : "NotValid")}<{day} -> [{current}, {end}] v.s. [{from}, {upto}] -> Slot({slotStart}, {upper})>");

                    if (valid)
                    {
                        // Later days still advance current and daysPassed but add no slots.
                        if (midnightsCounter > 0)
                            slots.Add(new TimeSlot(current, day, slotStart.ToString("HH:mm"), upper.ToString("HH:mm")));

                        double totalMinutes = (upper - slotStart).TotalMinutes;
                        // Moves current one minute past the slot end: a slot ending at 05:59 moves
                        // current to 06:00, matching the next line's start.
                        current             = slotStart.AddMinutes(totalMinutes+1);
                    }
                }

                // A stay that starts in the day's last minute (23:59) matches no line, so the next
                // pass starts at midnight.
                if (current.ToString("ddd", cultureInfo) == day)
                    current = current.Date.AddDays(1);

                midnightsCounter--;
            }

            return slots;
        }

        /// <summary>
        /// Prices one slot by overlapping it with each of the day's lines and charging each overlap
        /// pro rata per hour. Example: slot 06:00–08:00 overlaps only 06:00–13:59 at 20, giving 120
        /// min, so 2 h × 20 = 40.
        /// </summary>
        private static double CalcSlotCost(string day, string start, string end, ref double freeMin, ref System.Text.StringBuilder log)
        {
            if (!Tariffs.ContainsKey(day))
                return 0;

            // ParseExact on a time-only string gives that time on today's date, so all comparisons
            // here are time-of-day only.
            var pStart = GetTariff(start);
            var pEnd   = GetTariff(end);
            log.AppendLine($" | calc.edges<{pStart}, {pEnd}>");
            double cost = 0;
            int i = 0;

            foreach (TariffLine p in Tariffs[day])
            {
                var from = GetTariff(p.From);
                var upto = GetTariff(p.To);
                log.AppendLine($" | calc.tariff[{day}:{i++}]<{from}, {upto}>");

                // Inclusive overlap test; a touching edge gives zero minutes and adds nothing.
                if(pStart <= upto && pEnd >= from)
                {
                    var rangeStart = pStart > from ? pStart : from;
                    var rangeEnd   = pEnd   < upto ? pEnd : upto;

                    double minutes   = (rangeEnd - rangeStart).TotalMinutes;
                    minutes          = Math.Max(0, minutes - freeMin);
                    double duration  = minutes / 60.0;

                    cost += p.Price * duration;

                    log.AppendLine($" | calc.range<Start:{rangeStart}, End: {rangeEnd}>, freeMin: {freeMin}, usedMinutes: {minutes}, usedHours: {duration} * {p.Price}L.E., totalCost: {cost:F2}");
                    // Free minutes are deducted from the first overlapping line only;
                    // CalcTicketCostByCard always passes 0 here.
                    freeMin = 0;
                }
            }

            return cost;
        }

        /// <summary>
        /// Sums overlap hours across all slots and charges them at the price of the first
        /// overlapping line. Example: slots 12:30–13:59 (line price 20) and 14:00–15:30 (price 15)
        /// give 89 + 90 = 179 min. That is 2.98 h, rounded up to 3, so 3 × 20 = 60.
        /// </summary>
        private static double CalcByFirstSlotCost(List<TimeSlot> slots, ref double freeMin, ref System.Text.StringBuilder log)
        {
            int c = 0;
            double firstPrice = 0;
            double duration = 0;

            foreach (var slot in slots)
            {
                var day   = slot.Day;
                var start = slot.Start;
                var end   = slot.End;
                // A single slot on a day with no tariff entry makes the whole result 0.
                if (!Tariffs.ContainsKey(day))
                    return 0;

                var pStart = GetTariff(start);
                var pEnd   = GetTariff(end);
                log.AppendLine($" | FirstSlotCost.edges<{pStart}, {pEnd}>");

                foreach (TariffLine p in Tariffs[day])
                {
                    var from = GetTariff(p.From);
                    var upto = GetTariff(p.To);

                    if (pStart <= upto && pEnd >= from)
                    {
                        var rangeStart = pStart > from ? pStart : from;
                        var rangeEnd   = pEnd   < upto ? pEnd : upto;

                        double minutes   = (rangeEnd - rangeStart).TotalMinutes;
                        minutes          = Math.Max(0, minutes - freeMin);
                        duration         += minutes / 60.0;

                        log.AppendLine($" | calc.range<Start:{rangeStart}, End: {rangeEnd}>, freeMin: {freeMin}, usedMinutes: {minutes}, usedHours: {duration}");
                        if(c==0)
                        {
                            log.AppendLine($" | FirstSlotCost.tariff[{day}:{c}]<{from}, {upto}>, freeMin: {freeMin}, tariff.Price: {p.Price}L.E.");
                            firstPrice = p.Price;
                        }

                        ++c;
                        freeMin = 0;
                    }
                }
            }

            // Hours are rounded up only once, on the total.
            return firstPrice*Math.Ceiling(duration);
        }

        /// <summary>
        /// Selects the delegate that CalcTicketCostByCard, Save and Load write through.
        /// </summary>
        public static void EnableLog(bool allow)
        {
            if (allow) Log = Log_Real;
            else Log = Log_Fake;
        }

        private static void Log_Real(string msg)
        {
            SimpleLog.Log(msg);
        }

        private static void Log_Fake(string msg)
        {
        }

        /// <summary>
        /// Writes the current settings, minus PayByFirstShift, as JSON to the agent or client
        /// tariff path, replacing the file.
        /// </summary>
        public static void Save(bool isAgent)
        {
            TariffData data = new TariffData();
            data.SleepoverFin = SleepoverFin;
            data.MaxFinDays = MaxFinDays;
            data.AllowanceFreeMin = AllowanceFreeMin;
            data.CalcFrectionAnHour = CalcFrectionAnHour;
            data.Tariffs = Tariffs;


            string fileName = isAgent ? Common.agentTariffFilePath : Common.clientTariffFilePath;
            string jsonData = data.JsonStringfy();
            Log($"Save tariff config file " + fileName);
            System.IO.File.WriteAllText(fileName, jsonData);
        }

        /// <summary>
        /// Also sets logging from allowLog before anything is written. A missing file is created
        /// with the default tariffs.
        /// </summary>
        public static void Load(bool isAgent, bool allowLog = true)
        {
            EnableLog(allowLog);

            string fileName = isAgent ? Common.agentTariffFilePath : Common.clientTariffFilePath;
            if (System.IO.File.Exists(fileName))
            {
                Log("Load tariff config file " + fileName);
                // Replaces every persisted setting, including the whole Tariffs dictionary, with
                // the file's values.
                var data           = System.IO.File.ReadAllText(fileName).ToNode<TariffData>();
                SleepoverFin       = data.SleepoverFin;
                MaxFinDays         = data.MaxFinDays;
                AllowanceFreeMin   = data.AllowanceFreeMin;
                CalcFrectionAnHour = data.CalcFrectionAnHour;
                Tariffs            = data.Tariffs;
            }
            else
            {
                Log("Init tariff config file " + fileName);
                InitializeDefaultTariffs();
                Save(isAgent);
            }
        }

        /// <summary>
        /// Applies dispenser settings, writes the three shift prices into every day, then saves, by
        /// default to the agent path.
        /// </summary>
        public static void SetCustomTariffs(DispenserConfig config, bool isAgent = true)
        {
            Log("Set custom tariff.");
            SleepoverFin       = config.sleepoverFin;
            MaxFinDays         = config.finDays;
            AllowanceFreeMin   = config.freeMin;
            CalcFrectionAnHour = config.calcFrectionAnHour;
            PayByFirstShift    = config.payByFirstShift;

            // Update shift prices in all tariff lines
            foreach (var day in Tariffs.Keys)
            {
                // Throws if any day has fewer than three lines.
                Tariffs[day][0].Price = config.shift0Price;
                Tariffs[day][1].Price = config.shift1Price;
                Tariffs[day][2].Price = config.shift2Price;
            }

            Save(isAgent);
        }

        /// <summary>
        /// Seven days with the same three shifts, 15, 20 and 15, whose ends are the minute before
        /// the next start.
        /// </summary>
        private static void InitializeDefaultTariffs()
        {
            Tariffs = new Dictionary<string, List<TariffLine>>
            {
                {
                    "Fri",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Sat",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Sun",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Mon",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Tue",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Wed",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
                {
                    "Thu",
                    new List<TariffLine>
                    {
                        new TariffLine("00:00", "05:59", 15),
                        new TariffLine("06:00", "13:59", 20),
                        new TariffLine("14:00", "23:59", 15),
                    }
                },
            };
        }

        /// <summary>
        /// Parses strictly "HH:mm"; any other form throws FormatException.
        /// </summary>
        public static DateTime GetTariff(string at)
        {
            return DateTime.ParseExact(at, "HH:mm", cultureInfo);
        }

        /// <summary>
        /// Single source of the current local time for pricing.
        /// </summary>
        public static DateTime GetNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Prices the card and returns the trace text, not the cost.
        /// </summary>
        public static string TestCard(uint card)
        {
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            CalcTicketCostByCard(card, log);

            return log.ToString();
        }
    }

    /// <summary>
    /// One price line of a day. From and To are "HH:mm" strings, and To is inclusive, one minute
    /// before the next line's From.
    /// </summary>
    [DataContract]
    public class TariffLine
    {
        /// <returns>From: e.g: 00:00, 06:00, 14:00</returns>
        [DataMember]
        public string From { get; set; }

        /// <returns>To: e.g: 05:59, 13:59, 23:59</returns>
        [DataMember]
        public string To { get; set; }
        [DataMember]
        public double Price { get; set; }
        /// <summary>
        /// Parsed again on every access.
        /// </summary>
        public DateTime Start => Tariff.GetTariff(From);
        public DateTime End => Tariff.GetTariff(To);
        /// <summary>
        /// Line length in seconds: 00:00–05:59 gives 21540.
        /// </summary>
        public int Span => (int)End.Subtract(Start).TotalSeconds;

        public TariffLine(string from, string to, double price)
        {
            From = from;
            To = to;
            Price = price;
        }
    }

    /// <summary>
    /// One priced piece of a stay. Day is the "ddd" key, Start and End are "HH:mm" times of day,
    /// and Current is the walk position when the slot was made.
    /// </summary>
    public class TimeSlot
    {
        public DateTime Current { get; }
        public string Day { get; }
        public string Start { get; }
        public string End { get; }

        public TimeSlot(DateTime current, string day, string start, string end)
        {
            Current = current;
            Day = day;
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// JSON shape of the tariff file written by Save and read by Load.
    /// </summary>
    public class TariffData
    {
        public double SleepoverFin { get; set; }
        public double MaxFinDays { get; set; }
        public int AllowanceFreeMin { get; set; }
        public bool CalcFrectionAnHour { get; set; }
        public Dictionary<string, List<TariffLine>> Tariffs { get; set; }
    }
}
