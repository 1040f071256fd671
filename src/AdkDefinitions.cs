/*
 * Names the table, struct and field numbers that the integration passes to the ADK calls, plus the
 * code a successful call returns. The values are plain integers, so a field number means something
 * only together with the table or struct of the handle it is used on.
 */
namespace VismaIntegration
{
    // Visma ADK table and field numbers, under the names the files use.

    public enum STDDEF
    {
        ADKE_OK = 0
    }

    /// <summary>
    /// Both this enum and STDDEF give ADKE_OK the value 0, which is the lRc of an ADKERROR from a
    /// call that succeeded. Either enum works after a cast when comparing against a result's lRc.
    /// </summary>
    public enum ADK
    {
        ADKE_OK = 0
    }

    public enum ADK_SYSDEF
    {
        ADK_CUSTOMER = 0,
        ADK_ARTICLE = 1,
        ADK_ACCOUNT = 11,
        ADK_SUPPLIER = 12
    }

    /// <summary>
    /// Several members share a value. The customer, article and supplier number fields are all 0,
    /// and their name fields are all 1, so Enum.ToString or a switch over this enum cannot tell
    /// them apart. Use the member that belongs to the table the data handle was created for.
    /// </summary>
    public enum ADK_FIELDDEF
    {
        ADK_CUSTOMER_NUMBER = 0,
        ADK_CUSTOMER_NAME = 1,

        ADK_ARTICLE_NUMBER = 0,
        ADK_ARTICLE_NAME = 1,

        ADK_ACCOUNT_NUMBER = 1,
        ADK_ACCOUNT_TEXT = 2,

        ADK_SUPPLIER_NUMBER = 0,
        ADK_SUPPLIER_NAME = 1,
        ADK_SUPPLIER_MAILING_ADDRESS = 3,
        ADK_SUPPLIER_MAILING_ADDRESS2 = 4,
        ADK_SUPPLIER_ZIPCODE = 6,
        ADK_SUPPLIER_CITY = 7,
        ADK_SUPPLIER_COUNTRY = 8,
        ADK_SUPPLIER_ORGANISATION_NUMBER = 14,
        ADK_SUPPLIER_CODE_OF_CURRENCY = 15,
        ADK_SUPPLIER_BGIRO = 17,
        ADK_SUPPLIER_PGIRO = 18,
        ADK_SUPPLIER_REMARK1 = 29,
        ADK_SUPPLIER_REMARK2 = 30,
        ADK_SUPPLIER_CODE_OF_COUNTRY = 32,
        ADK_SUPPLIER_EANLOC = 48,
        ADK_SUPPLIER_NOTES = 50,
        ADK_SUPPLIER_INACTIVE = 57
    }

    public enum NUMSTRUCT
    {
        SUP_INV_HEAD_STRUCTNO = 8,
        SUP_INV_HEAD_ROWS_ARRAY = 9,
        BASIC_DATA_STRUCTNO = 58
    }

    public static class ADK_CONSTANTS
    {
        public const int ADK_SUP_INV_HEAD_SUPPLIER_NUMBER = 1;
        public const int ADK_SUP_INV_HEAD_ORGANISATION_NUMBER = 4;
        public const int ADK_SUP_INV_HEAD_INVOICE_NUMBER = 6;
        public const int ADK_SUP_INV_HEAD_INVOICE_DATE = 8;
        public const int ADK_SUP_INV_HEAD_DUE_DATE = 9;
        public const int ADK_SUP_INV_HEAD_CURRENCY_CODE = 10;
        public const int ADK_SUP_INV_HEAD_CURRENCY_RATE = 11;
        public const int ADK_SUP_INV_HEAD_TYPE_OF_INVOICE = 12;
        public const int ADK_SUP_INV_HEAD_TOTAL = 13;
        public const int ADK_SUP_INV_HEAD_VAT_AMOUNT = 16;
        public const int ADK_SUP_INV_HEAD_CARGO_FEE = 17;
        public const int ADK_SUP_INV_HEAD_CERTIFIED = 19;
        /// <summary>
        /// The invoice rows hang under field 36 as one attached row set, while field 37 is a
        /// separate field for the row count.
        /// </summary>
        public const int ADK_SUP_INV_HEAD_ROWS = 36;
        public const int ADK_SUP_INV_HEAD_NROWS = 37;
        public const int ADK_SUP_INV_HEAD_DOCUMENT = 42;
        // A field of BASIC_DATA_STRUCTNO: the default freight account for supplier invoices.
        public const int ADK_SUP_INV_HEAD_FREIGHT_ACCOUNT_NO = 60;

        public const int ADK_OOI_ROW_SUPPLIER_ARTICLE_NUMBER = 1;
        public const int ADK_OOI_ROW_QUANTITY1 = 2;
        public const int ADK_OOI_ROW_AMOUNT_CURRENT_CURRENCY = 9;
        public const int ADK_OOI_ROW_AMOUNT_DOMESTIC_CURRENCY = 10;
        public const int ADK_OOI_ROW_ACCOUNT_NUMBER = 11;
        public const int ADK_OOI_ROW_PROFIT_CENTRE = 12;
        public const int ADK_OOI_ROW_PROJECT = 13;
        public const int ADK_OOI_ROW_TEXT = 14;
        public const int ADK_OOI_ROW_UNIT = 15;
    }

    public enum ADK_STRUCT_TYPES
    {
        ADK_VERIFICATION_HEAD = 65,
        ADK_VERIFICATION_ROW = 66
    }

    public enum ADK_VERIFICATION_HEAD
    {
        ADK_VERIFICATION_HEAD_YEAR_ID = 0,
        /// <summary>
        /// When a verification head (table 65) is added with this field empty, AdkAdd in
        /// stubs/AdkNetWrapper/Api.cs writes the next number. With existing numbers 4 and 7 it
        /// writes 8. A number already in use makes the add fail.
        /// </summary>
        ADK_VERIFICATION_HEAD_LOPNUMMER = 1,
        ADK_VERIFICATION_HEAD_DATE1 = 2,
        ADK_VERIFICATION_HEAD_INFO = 5,
        ADK_VERIFICATION_HEAD_ROWS = 14,
        ADK_VERIFICATION_HEAD_ROWS_COUNT = 15,
        ADK_VERIFICATION_HEAD_VER_SERIE = 16
    }

    public enum ADK_VERIFICATION_ROW
    {
        ADK_VERIFICATION_ROW_AMOUNT = 5,
        ADK_VERIFICATION_ROW_ACCOUNT = 8,
        ADK_VERIFICATION_ROW_PROJECT = 10,
        ADK_VERIFICATION_ROW_PROFIT_CENTRE = 11
    }
}
