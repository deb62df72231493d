/*
 * Works out how many days of event log entries to keep. Read calls the getHoldBackTime stored
 * procedure for a period type, a period length and a weekday. Each non-null output replaces a
 * built-in default. GetHoldBackDays then picks a helper by period type, and each helper clamps the
 * length and turns it into a day count based on the current local time. If the procedure throws a
 * SqlException, the defaults (type 2, length 120) are used, so the result is the day count for 120
 * months.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using Bis.Core;

namespace EventLogManager
{
    internal class HoldbackTimeReader
    {
        public static int Read()
        {
            // The connection is obtained outside the try block, so an exception while getting it
            // goes to the caller instead of falling back to the defaults.
            using (EventLogConnectionWrp cWrp = EventLogDBMgr.Instance.GetEventLogDBConnection())
            {
                int retVal = 0; // 0 RowCount
                int periodType = 2; // Monthes
                int periodLength = 120; // 120 monthes == 10 years
                int scheduleInfo = 0; // No information
                try
                {

                    SqlCommand command = new SqlCommand("getHoldBackTime", cWrp.Connection) { CommandType = CommandType.StoredProcedure };
                    // Each parameter is seeded with its default value, but for output and
                    // return-value directions the procedure's values replace these only after
                    // execution.
                    SqlParameter returnParam = new SqlParameter("@return", retVal);
                    returnParam.Direction = ParameterDirection.ReturnValue;
                    command.Parameters.Add(returnParam);

                    SqlParameter periodTypeParam = new SqlParameter("@periodType", periodType);
                    periodTypeParam.Direction = ParameterDirection.Output;
                    command.Parameters.Add(periodTypeParam);

                    SqlParameter periodLengthParam = new SqlParameter("@periodLength", periodLength);
                    periodLengthParam.Direction = ParameterDirection.Output;
                    command.Parameters.Add(periodLengthParam);

                    SqlParameter scheduleInfoParam = new SqlParameter("@scheduleInfo", scheduleInfo);
                    scheduleInfoParam.Direction = ParameterDirection.Output;
                    command.Parameters.Add(scheduleInfoParam);

                    // The scalar result is discarded; the output parameters hold the procedure's
                    // values only once execution has completed.
                    command.ExecuteScalar();

                    // A DBNull output keeps the default. The unboxing cast expects an int, and any
                    // other type throws InvalidCastException, which the SqlException handler does
                    // not catch.
                    if (scheduleInfoParam.Value != DBNull.Value)
                    {
                        scheduleInfo = (int)scheduleInfoParam.Value;
                    }
                    if (periodLengthParam.Value != DBNull.Value)
                    {
                        periodLength = (int)periodLengthParam.Value;
                    }
                    if (periodTypeParam.Value != DBNull.Value)
                    {
                        periodType = (int)periodTypeParam.Value;
                    }
                }
                catch (SqlException ex)
                {
                    // SqlException is not an EventLogDBConnectionExc, so this uses the Exception
                    // overload, which also logs the inner messages and stack traces.
                    MainStorage.Instance.WriteLine("Can not load HoldbackTime from DB! Use default values!", ex);
                }

                // This line is reached both on success and after a caught SqlException; after a
                // failure in ExecuteScalar all three values are still the defaults.
                return GetHoldBackDays(periodType, periodLength, scheduleInfo);
            }
        }

        /// <summary>
        /// Types 0, 1 and 2 select the day, week and month helpers, and scheduleInfo is used only
        /// for weeks. The time is read once so a helper works from a single timestamp.
        /// </summary>
        private static int GetHoldBackDays(int periodType, int periodLength, int scheduleInfo)
        {
            DateTime curTime = DateTime.Now;
            int retVal = 0;

            switch (periodType)
            {
                case 0: // Days
                    retVal = GetDaysToKeepForDay(periodLength);
                    break;
                case 1: // Weeks
                    retVal = GetDaysToKeepForWeek(curTime, periodLength, scheduleInfo);
                    break;
                case 2:  // Months
                    retVal = GetDaysToKeepForMonth(curTime, periodLength);
                    break;
                // An unknown type returns 0 without logging anything.
                default:
                    //Unknown period type!
                    //return default value
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Weeks are clamped to 1..530. The result is the days back to the scheduled day plus whole
        /// weeks. Example: C# Wednesday (3) becomes 2; with schedule 4 that gives 2 + 7 - 4 = 5,
        /// and with 2 weeks the result is 5 + 14 = 19.
        /// </summary>
        private static int GetDaysToKeepForWeek(DateTime oCurTime, int iWeeks, int iDayOfWeek)
        {
            if (iWeeks < 1)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Weeks to Keep parameter must be more than 0!");
                iWeeks = 1;
            }
            if (iWeeks > 530)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Weeks to Keep parameter must be less than 530!");
                iWeeks = 530;
            }

            // Day of week, acording to data base
            // 0 - Monday
            // 1 - Tuesday
            // 2 - Wednesday
            // 3 - Thursday
            // 4 - Friday

            int iCurDayOfWeeks = (int)oCurTime.DayOfWeek;

            // day of week, acording to C#
            // 0 - Sunday
            // 1 - Monday
            // 2 - Tuesday
            // 3 - Wednesday
            // 4 - Thursday
            // 5 - Friday
            // 6 - Saturday

            //--- Convert from WinDayOfWeek to DataBaseDayOfWeek
            if (iCurDayOfWeeks == 0) // If Sunday
                iCurDayOfWeeks = 6;
            else
                iCurDayOfWeeks -= 1;  // Any other day is equal to the WinDayOfWeekday minus 1

            int iDays = 0;
            // The test is strictly greater, so when today is the scheduled day iDays is 0, not 7.
            // For schedule values 0 to 6, iDays stays in 0..6. The default scheduleInfo of 0
            // counts back to Monday.
            if (iDayOfWeek > iCurDayOfWeeks)
            {
                // If scheduled for coming week
                iDays = (iCurDayOfWeeks + 7) - iDayOfWeek;
            }
            else
            {
                // If scheduled for current week
                iDays = iCurDayOfWeeks - iDayOfWeek;
            }

            // Example: on Thursday (C# 4, converted to 3) with schedule 3 and 1 week, the result
            // is 0 + 7 = 7. The largest possible result is 6 + 530 * 7 = 3716.
            return iDays + (iWeeks * 7);
        }

        /// <summary>
        /// Months are clamped to 1..120. The count runs back from the first of the current month,
        /// so the result also includes the days already passed this month.
        /// </summary>
        private static int GetDaysToKeepForMonth(DateTime oCurTime, int iMonths)
        {
            if (iMonths < 1)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Months to Keep parameter must be more than 0!");
                iMonths = 1;
            }
            if (iMonths > 120)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Months to Keep parameter must be less than 120!");
                iMonths = 120;
            }
            // Both values are at midnight, so .Days is a whole count of calendar days.
            DateTime today = new DateTime(oCurTime.Year, oCurTime.Month, oCurTime.Day, 0, 0, 0);
            DateTime firstDayOfMonth = new DateTime(oCurTime.Year, oCurTime.Month, 1, 0, 0, 0);
            // Example: on day 15 of a month whose previous month has 28 days, one month back from
            // the 1st is the previous month's 1st, giving 28 + 14 = 42.
            DateTime date = firstDayOfMonth.AddMonths(iMonths * (-1));
            return (today - date).Days;
        }

        /// <summary>
        /// The day count is clamped to 1..3650 and returned without reference to the current date.
        /// </summary>
        private static int GetDaysToKeepForDay(int iDays)
        {
            if (iDays < 1)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Days to Keep parameter must be more than 0!");
                iDays = 1;
            }
            if (iDays > 3650)
            {
                BisLogger.Instance.WriteNormal("EventLog DB - HoldbackTime: Days to Keep parameter must be less than 3650!");
                iDays = 3650;
            }
            return iDays;
        }


    }
}
