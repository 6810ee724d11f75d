/*
 * Computes the number of completed years between two dates.
 */
using System;

namespace elrevio
{
	public class DateTimeFunctions
	{
		public static int CalcTotalYearDiff(DateTime startTime, DateTime endTime)
		{
			// Starts one year short and adds it back once the anniversary is reached; start month
			// 5 day 10, end ten years later on month 5 day 9 gives 9.
			int totalYearDiff = endTime.Year - startTime.Year - 1;
			if (endTime.Month > startTime.Month |
				(startTime.Month == endTime.Month && endTime.Day >= startTime.Day))
			{
				totalYearDiff++;
			}
			return totalYearDiff;
		}
	}
}
