/*
 * Parses magnetic-stripe track text into a card number, a name and a two-digit expiry year and
 * month. Input that starts with neither "%B" nor ";" leaves every field null or zero.
 */
using System;
using System.Text;
namespace Sybedor.Api.Card {
	public class FinancialCard {
		private String mNumber;
		private String mName;
		private int mExpiryMonth;
		private int mExpiryYear;
		
		public FinancialCard(String data) {
			if (data == null) {
				throw new ArgumentNullException("The data is null");
			}
			// Track 1 layout: the number runs from after "%B" to the first '^', the name lies
			// between the first and last '^', and YYMM follows. "%B1234^DOE/J^2512" gives 1234,
			// DOE/J, year 25, month 12. With only one '^', no name is set and the expiry is read
			// after that single '^'.
			if (data.StartsWith("%B")) {
				int offsetNumberEnd = data.IndexOf('^');
				int offsetNameEnd = data.LastIndexOf('^');
				if (offsetNumberEnd > 0) {
					mNumber = data.Substring(2,offsetNumberEnd - 2);
				}
				if (offsetNumberEnd < offsetNameEnd) {
					mName = data.Substring(offsetNumberEnd + 1, offsetNameEnd - offsetNumberEnd - 1).Trim();
				}
				if (offsetNameEnd > 0 && offsetNameEnd + 4 < data.Length) {
					// Each digit comes from the low four bits of its character, so '2' (0x32)
					// counts as 2.
					mExpiryYear = (data[offsetNameEnd + 1] & 0x0F) * 10 + (data[offsetNameEnd + 2] & 0x0F);
					mExpiryMonth = (data[offsetNameEnd + 3] & 0x0F) * 10 + (data[offsetNameEnd + 4] & 0x0F);
				}
			}
			else if (data.StartsWith(";")) {
				int offsetNumberEnd = data.IndexOf('=');
				if (offsetNumberEnd > 0 && offsetNumberEnd + 4 < data.Length) {
					mNumber = data.Substring(1, offsetNumberEnd - 1);
					mExpiryYear = (data[offsetNumberEnd + 1] & 0x0F) * 10 + (data[offsetNumberEnd + 2] & 0x0F);
					mExpiryMonth = (data[offsetNumberEnd + 3] & 0x0F) * 10 + (data[offsetNumberEnd + 4] & 0x0F);
				}
			}
		}
		
		public  String GetNumber() {
			return mNumber;
		}
		
		public String GetName() {
			return mName;
		}
		
		public int GetExpiryMonth() {
			return mExpiryMonth;
		}
		
		public int GetExpiryYear() {
			return mExpiryYear;
		}
		public override String ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("Number=" + mNumber);
			sb.Append(",Name=" + mName);
			sb.Append(",ExpMonth=" + mExpiryMonth);
			sb.Append(",ExpYear=" + mExpiryYear);
			return sb.ToString();
		}
	}
}
