// Stand-in for the host program's sysproreportingservices library, which the host hands in to
// this library and which can't be had here. Translate returns its text unchanged (a host whose
// language is the reports' own) and is virtual so that a caller can give its own translations.
// SRS_COMPRF holds the user-defined prompts that the host fills from its company profile: empty
// until something sets them.
namespace sysproreportingservices
{
    public class sysproreportingservices
    {
        public virtual string Translate(string text)
        {
            return text;
        }
    }

    public static class SRS_COMPRF
    {
        public static class AP
        {
            public static class UserDefinedPrompts
            {
                public static string Field1 = string.Empty;
                public static string Field2 = string.Empty;
            }
        }
        public static class AR
        {
            public static class UserDefinedPrompts
            {
                public static string Field1 = string.Empty;
                public static string Field2 = string.Empty;
            }
        }
        public static class ASS
        {
            public static class UserDefinedPrompts
            {
                public static string AltValuation1 = string.Empty;
                public static string AltValuation10 = string.Empty;
                public static string AltValuation2 = string.Empty;
                public static string AltValuation3 = string.Empty;
                public static string AltValuation4 = string.Empty;
                public static string AltValuation5 = string.Empty;
                public static string AltValuation6 = string.Empty;
                public static string AltValuation7 = string.Empty;
                public static string AltValuation8 = string.Empty;
                public static string AltValuation9 = string.Empty;
            }
        }
        public static class BOM
        {
            public static class ABCosting
            {
                public static class UserDefinedPrompts
                {
                    public static string abCostingField1 = string.Empty;
                    public static string abCostingField2 = string.Empty;
                    public static string abCostingField3 = string.Empty;
                }
            }
            public static class ECC
            {
                public static class UserDefinedPrompts
                {
                    public static string ReleasePrompt = string.Empty;
                    public static string RevisionPrompt = string.Empty;
                    public static string ShortReleasePrompt = string.Empty;
                    public static string ShortRevisionPrompt = string.Empty;
                }
            }
        }
        public static class CMS
        {
            public static class UserDefinedPrompts
            {
                public static string ActField1 = string.Empty;
                public static string ActField2 = string.Empty;
                public static string ActField3 = string.Empty;
                public static string Field1 = string.Empty;
                public static string Field2 = string.Empty;
                public static string Field3 = string.Empty;
                public static string Field4 = string.Empty;
                public static string Field5 = string.Empty;
            }
        }
        public static class EFT
        {
            public static class UserDefinedPrompts
            {
                public static class ApSupplierEFT
                {
                    public static string Field1 = string.Empty;
                    public static string Field2 = string.Empty;
                }
                public static class CashBookEFT
                {
                    public static string Field1 = string.Empty;
                    public static string Field2 = string.Empty;
                }
            }
        }
        public static class INV
        {
            public static class UserDefinedPrompts
            {
                public static class AlternateKeys
                {
                    public static string Field1 = string.Empty;
                    public static string Field2 = string.Empty;
                }
                public static class StockCodes
                {
                    public static string Field1 = string.Empty;
                    public static string Field2 = string.Empty;
                    public static string Field3 = string.Empty;
                    public static string Field4 = string.Empty;
                    public static string Field5 = string.Empty;
                }
                public static class Warehouses
                {
                    public static string Field1 = string.Empty;
                    public static string Field2 = string.Empty;
                    public static string Field3 = string.Empty;
                }
            }
        }
    }
}
