/*
 * Holds one row of Widerruf search results as plain settable properties with no database code.
 * Unlike WiderrufModel, it has an Erfasser property and no change, release or send timestamps.
 */
using System;

namespace EprdEditDBRepository.Models
{
	public class WiderrufSucheZeilenModel
	{
		public String Id { get; set; }
		public int Status { get; set; }
		public String VNrPat { get; set; }
		public String KKPat { get; set; }
		public DateTime GebDatumPat { get; set; }
		public String Geschlecht_Code { get; set; }
		public int EWReg { get; set; }
		public int EWSpei { get; set; }
		public int EWFrueh { get; set; }
		public int EWKhAw { get; set; }
		public String Erfasser { get; set; }
		public DateTime ErstelltAm { get; set; }
	}
}
