/*
 * Holds the SQL keywords and punctuation used to assemble statements, and turns cell values into
 * SQL literal text. Strings become quoted runs with control characters written as NChar calls,
 * byte arrays become hex literals, numbers always use a period as the decimal separator, and dates
 * are quoted in a given culture's format. The formatters are independent of one another; only
 * ValidateNumericValue keeps state, a cached culture shared by every caller.
 */
using System;
using System.Text;
using System.Globalization;

namespace VistaDBStructure
{
	public static class SqlExpressions
	{
		#region Constants definitions
		
		public const string Create		    = "CREATE";
		public const string Alter		    = "ALTER";
		public const string DataBase	    = "DATABASE";
		public const string Password	    = "PASSWORD";
		public const string PageSize	    = "PAGE SIZE";
		public const string LCID			= "LCID";
		public const string CaseSensitive	= "CASE SENSITIVE";
		public const string Description	    = "DESCRIPTION";
		public const string Check		    = "CHECK";
		public const string Caption		    = "CAPTION";
		public const string Default	    = "DEFAULT";
		public const string Table		    = "TABLE";
		public const string Null			= "NULL";
		public const string NotNull		    = "NOT NULL";
		public const string ReadOnly	    = "READ ONLY";
		public const string NotReadOnly	    = "NOT READ ONLY";
		public const string Encrypted		= "ENCRYPTED";
		public const string NotEncrypted	= "NOT ENCRYPTED";
		public const string Packed			= "PACKED";
		public const string NotPacked		= "NOT PACKED";
		public const string Identity	    = "IDENTITY";
		public const string CodePage	    = "CODE PAGE";
		public const string Into		    = "INTO";
		public const string Column		    = "COLUMN";
		public const string Values		    = "VALUES";
		public const string Constraint	    = "CONSTRAINT";
		public const string PrimaryKey	    = "PRIMARY KEY";
		public const string Unique		    = "UNIQUE";
		public const string Clustered		= "CLUSTERED";
		public const string NotClustered	= "NONCLUSTERED";
		public const string Ascending	    = "ASC";
		public const string Descending	    = "DESC";
		public const string Add			    = "ADD";
		public const string ForeignKey	    = "FOREIGN KEY";
		public const string References	    = "REFERENCES";
		public const string OnDelete	    = "ON DELETE";
		public const string OnUpdate	    = "ON UPDATE";
		public const string OnInsert	    = "ON INSERT";
		public const string NoAction	    = "NO ACTION";
		public const string Cascade		    = "CASCADE";
		public const string SetNull		    = "SET NULL";
		public const string SetDefault	    = "SET DEFAULT";
		public const string SetCheckViewOff	= "SET CHECK VIEW OFF";
		/// <summary>
		/// Ends with a space so that a table name can be appended directly after it.
		/// </summary>
		public const string SetIdentityInsert=	"SET IDENTITY_INSERT ";
		public const string BlobHeader		= "0x";
		public const string Insert			= "INSERT";
		public const string Update			= "UPDATE";
		public const string Delete			= "DELETE";
		public const string Index			= "INDEX";
		public const string On				= "ON";
		public const string Off				= "OFF";
		public const string Drop			= "DROP";
		public const string View			= "VIEW";
		
		public const char	Space				=	' ';
		public const char	OpenSquareBracket	=	'[';
		public const char	CloseSquareBracket	=	']';
		public const char	OpenBracket			=	'(';
		public const char	CloseBracket		=	')';
		public const char	Comma				=	',';
		public const char	SingleQuote			=	'\'';
		public const char	Semicolon			=	';';
		public const char   Plus                =   '+';
        public const string True                =   "TRUE";
        public const string False               =   "FALSE";
        public const string FTS                 =   "FULLTEXT";
        #endregion

        #region Validation procedures
        /// <summary>
        /// Cached copy of the culture last passed to ValidateNumericValue, with its decimal
        /// separator forced to a period; it is rebuilt only when a different LCID arrives.
        /// </summary>
        static CultureInfo  sqlCulture;
        /// <summary>
        /// Doubles each single quote and writes every character with a code below 21 as NChar(n),
        /// joined to the quoted runs with +. For example, O'Hara gives 'O''Hara', and a, line feed,
        /// b gives 'a'+NChar(10)+'b'. Null returns null.
        /// </summary>
        public static string ValidateNCharValue(string inputString)
        {
            if (inputString == null) return null;
            StringBuilder result = new StringBuilder();

            // atStart stays true until the first character is written, so the opening quote goes
            // before the first ordinary character. charExp records that the last output was an
            // NChar call and that no quoted run is open.
            bool atStart = true;
            bool charExp = false;
            int numChars = inputString.Length;

            // With no characters the loop adds nothing, so this quote and the closing one below
            // give ''.
            if (numChars == 0) result.Append(SingleQuote);

            for (int i = 0; i < numChars; i++)
            {
                char c = inputString[i];
                int iChar = c;

                if (iChar < 21)
                {
                    // A quoted run must be closed before the call; at index 0 nothing has been
                    // written yet, so a string that starts with a control character begins
                    // directly with NChar(n).
                    if (i != 0)
                    {
                        if (!charExp)
                            result.Append(SingleQuote);
                        result.Append(Plus);
                    }
                    result.Append("NChar(");
                    result.Append(iChar);
                    result.Append(CloseBracket);
                    charExp = true;
                    atStart = false;
                    continue;
                }
                // Returning to ordinary text after an NChar call opens a new quoted run with +'.
                if (charExp)
                {
                    result.Append(Plus);
                    result.Append(SingleQuote);
                }
                if (atStart)
                    result.Append(SingleQuote);

                if (c == SingleQuote)
                    result.Append(SingleQuote);

                result.Append(c);

                atStart = false;
                charExp = false;
            }
            // Closes only a run that is open; a string ending in a control character ends with the
            // NChar call itself.
            if (!charExp)
                result.Append(SingleQuote);

            return result.ToString();
        }

        /// <summary>
        /// Writes 0x and then two uppercase hex digits per byte, so bytes 10 and 255 give 0x0AFF
        /// and an empty array gives 0x.
        /// </summary>
        public static string ValidateBlobValue(object cellValue)
        {
            if (cellValue == null) return null;
            byte[] buffer = cellValue as byte[];

            StringBuilder sbValue = new StringBuilder();
            sbValue.Append(BlobHeader);

            for (int i = 0, length = buffer.Length; i < length; i++)
                sbValue.Append(buffer[i].ToString("X2"));

            return sbValue.ToString();
        }

        /// <summary>
        /// Uses the culture's number format with a period as the decimal separator, so 3.5 under a
        /// comma-decimal culture still comes out as 3.5.
        /// </summary>
        public static string ValidateNumericValue(object cellValue, CultureInfo culture)
        {
            if (sqlCulture == null || sqlCulture.LCID != culture.LCID)
            {
                sqlCulture = new CultureInfo(culture.LCID);
                sqlCulture.NumberFormat.NumberDecimalSeparator = ".";
            }

            return Convert.ToString(cellValue, sqlCulture.NumberFormat);
        }

        /// <summary>
        /// Wraps the culture's default date and time text for the value in single quotes; null
        /// returns null.
        /// </summary>
        public static string ValidateDateTimeValue(object value, CultureInfo cultureInfo)
        {
            if (value == null) return null;
            DateTime date = Convert.ToDateTime(value);

            StringBuilder sb = new StringBuilder();
            sb.Append(SingleQuote);
            sb.Append(date.ToString(cultureInfo.DateTimeFormat));
            sb.Append(SingleQuote);

            return sb.ToString();
        }

        #endregion
    }
}
