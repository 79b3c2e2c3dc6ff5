/*
 * Builds the column layout for an Excel export from a tab-separated configuration stream in which
 * each line gives a value type, one or more source element names, a column title and sometimes a
 * default or extra parameter. The constructor reads the stream once, picks a reader method for
 * each line and wraps it in a closure stored in a ColumnInfo with the next free position. Columns
 * exposes that list, and each closure takes one row XElement and returns that cell's value. The
 * users dictionary is only read by User columns, which turn numeric ids into names.
 */
using LorraRex.Core.BasicTable;
using LorraRex.Core.Support;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel
{
    /// <summary>
    /// The column list is fixed once the constructor returns; the reader methods keep no state of
    /// their own between rows.
    /// </summary>
    class ExportRow : EntityTableRow<XElement>
    {
        public class ColumnInfo : EntityTableRow<XElement>.EntityColumnInfo
        {
            /// <summary>
            /// Holds the second configuration field exactly as written, so a multi-name column
            /// keeps its commas here, e.g. "Lines,Line,Qty".
            /// </summary>
            public string IQRetailAttribute { get; set; }

            public ColumnInfo(string name, string attribute, int position, Func<XElement, object> valueGenerator)
                : base(name, position, valueGenerator)
            {
                this.IQRetailAttribute = attribute;
            }
        }

        /// <summary>
        /// Reads the stream to its end. Columns appear in file order, and positions count only
        /// accepted lines.
        /// </summary>
        public ExportRow(StreamReader configuration, IDictionary<int, string> users)
        {
            columns = new List<EntityColumnInfo>();
            int position = 0;
            while (!configuration.EndOfStream)
            {
                string line = configuration.ReadLine();
                // These are declared inside the loop so that each column's lambda captures its own
                // copies; declared outside, every column would read with the last line's settings.
                string type = null;
                string attributeName = null;
                string[] attributeNames = null;
                string[] backupAttributeNames = null;
                string defaultValue = null;
                string colTitle = null;
                Func<XElement, object> valueGenerator = null;
                if (!string.IsNullOrWhiteSpace(line))
                {
                    string[] info = line.Split('\t');
                    // A line with a single field, like a blank line, is skipped without using up a
                    // position.
                    if (info.Length != 1)
                    {
                        // Two fields mean attribute and title, read as a String with no default.
                        if (info.Length == 2)
                        {
                            type = "String";
                            attributeName = info[0];
                            colTitle = info[1];
                        }
                        if (info.Length == 3)
                        {
                            // With three fields, the first is read as a type only if it is a
                            // reserved word. "Decimal\tCost\tUnit cost" gives a Decimal column,
                            // while "Code\tStock code\tN/A" gives a String column defaulting to
                            // "N/A".
                            if (ReservedWords.Contains(info[0]))
                            {
                                type = info[0];
                                attributeName = info[1];

                                if (attributeName.Contains(','))
                                {
                                    attributeNames = attributeName.Split(',');
                                }
                                else
                                {
                                    attributeNames = new string[1];
                                    attributeNames[0] = info[1];
                                }
                                colTitle = info[2];
                            }
                            else
                            {
                                type = "String";
                                attributeName = info[0];
                                colTitle = info[1];
                                defaultValue = info[2];
                            }
                        }
                        // With four fields, the type is taken as written. A comma in the fourth
                        // field also makes it the backup path for SecondLevelStringWithBackup;
                        // otherwise it is the default value or the skip count.
                        if (info.Length == 4)
                        {
                            type = info[0];
                            attributeName = info[1];
                            if (attributeName.Contains(','))
                            {
                                attributeNames = attributeName.Split(',');
                            }
                            else
                            {
                                attributeNames = new string[1];
                                attributeNames[0] = info[1];
                            }

                            colTitle = info[2];
                            defaultValue = info[3];
                            if (defaultValue.Contains(','))
                            {
                                backupAttributeNames = defaultValue.Split(',');
                            }
                        }

                        // A line with more than four fields leaves type null, which matches no
                        // case and throws. Types that index attributeNames need the three- or
                        // four-field forms, since the two-field form leaves it null.
                        switch (type)
                        {
                            case "String":
                                // An absent, empty or whitespace-only element yields defaultValue,
                                // which is null unless a default was configured.
                                valueGenerator = x => ReadStringWithDefaultValue(x.Element(attributeName), defaultValue);
                                break;
                            case "Int":
                                valueGenerator = x => ReadWithDefaultValue<int>(x.Element(attributeName), defaultValue);
                                break;
                            case "Decimal":
                                valueGenerator = x => ReadWithDefaultValue<decimal>(x.Element(attributeName), defaultValue);
                                break;
                            case "Boolean":
                                valueGenerator = x => ReadBooleanValue(x.Element(attributeName));
                                break;
                            case "Multiplier":
                                valueGenerator = x => ReadUnitMultiplier(x.Element(attributeName));
                                break;
                            case "DefaultMultiplier":
                                // Ignores the row and always yields the configured fourth field.
                                valueGenerator = x => ReadDefaultMultiplier(defaultValue);
                                break;
                            case "DefaultUnit":
                                valueGenerator = x => ReadDefaultUnit(defaultValue);
                                break;

                            case "Address":
                                valueGenerator = x => ReadAddress(x.Element(attributeName));
                                break;
                            case "User":
                                valueGenerator = x => ReadUserError(x.Element(attributeName), users);
                                break;
                            case "Price0":
                                // Price0 to Price9 differ only in which Sell_Price child is read,
                                // counted from zero.
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 0);
                                break;
                            case "Price1":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 1);
                                break;
                            case "Price2":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 2);
                                break;
                            case "Price3":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 3);
                                break;
                            case "Price4":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 4);
                                break;
                            case "Price5":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 5);
                                break;
                            case "Price6":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 6);
                                break;
                            case "Price7":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 7);
                                break;
                            case "Price8":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 8);
                                break;
                            case "Price9":
                                valueGenerator = x => ReadPrice(x.Element(attributeName), 9);
                                break;
                            case "SecondLevelString":
                                // Follows a two-name path such as "Customer,Name" below the row
                                // element.
                                valueGenerator = x => ReadSecondLevel(x.Element(attributeNames[0]).Element(attributeNames[1]));
                                break;
                            case "SecondLevelStringWithBackup":
                                // Receives the whole row so that it can try the primary path and
                                // then the backup path from the same starting element.
                                valueGenerator = x => ReadSecondLevelWithBackup(x, attributeNames, backupAttributeNames);
                                break;
                            case "SysproAddress":
                                valueGenerator = x => ReadSysproAddress(x.Element(attributeNames[0]), attributeNames[1]);
                                break;

                            case "ProductName":
                                valueGenerator = x => ReadProductName(x.Element(attributeNames[0]), x.Element(attributeNames[1]));
                                break;

                            case "OnHoldStatus":
                                valueGenerator = x => ReadOnHoldStatus(x.Element(attributeName));
                                break;
                            case "TelephoneNumber":
                                valueGenerator = x => ReadTelephoneNumbers(x.Element(attributeName));
                                break;
                            case "Item":
                                // The name list is a path walked below the row's Item child, e.g.
                                // "Stock,Code" reads Item/Stock/Code.
                                valueGenerator = x => ReadItemAttribute(x.Element("Item"), attributeNames);
                                break;
                            case "Document":
                                valueGenerator = x => ReadDocumentAttribute(x.Element("Document"), attributeNames);
                                break;

                            case "MultipleColumn":
                                // int.Parse runs inside the lambda, so a non-integer fourth field
                                // only throws when a cell is read, not while the configuration is
                                // loaded.
                                valueGenerator = x => ReadMultipleColumns(x.Element(attributeNames[0]), attributeNames, int.Parse(defaultValue));
                                break;
                            case "MultipleColumn2":
                                valueGenerator = x => ReadMultipleColumns2(x, attributeNames, int.Parse(defaultValue));
                                break;
                            default:
                                throw new Exception("Unknown value type " + type);
                        }

                        // Stores the title, the raw attribute text and the position, then moves to
                        // the next position only for an accepted line.
                        this.columns.Add(new ColumnInfo(colTitle, attributeName, position, valueGenerator));
                        position++;
                    }
                }
            }
        }

        /// <summary>
        /// Only three-field lines consult this set; a four-field line's type goes straight to the
        /// switch.
        /// </summary>
        private static ISet<string> ReservedWords = new HashSet<string>()
        {
            "String", 
            "Int", 
            "Decimal", 
            "Multiplier",
            "Address",
            "User",
            "Price0", "Price1", "Price2", "Price3", "Price4", "Price5", "Price6", "Price7", "Price8", "Price9",
            "OnHoldStatus",
            "TelephoneNumber",
            "ProductName",
            "DefaultMultiplier",
            "DefaultUnit",
            "Boolean",
            "Item",
            "Document",
            "MultipleColumn",
            "MultipleColumn2",
            "SecondLevelString",
            "SysproAddress"
        };

        private IList<EntityColumnInfo> columns;
        public override IList<EntityColumnInfo> Columns
        {
            get { return this.columns; }
        }


        /// <summary>
        /// Casting a missing element to string gives null, which then falls through to the default
        /// as well.
        /// </summary>
        private static string ReadStringWithDefaultValue(XElement element, string defaultValue)
        {
            string value = (string)element;
            if (string.IsNullOrWhiteSpace(value))
            {
                value = defaultValue;
            }
            return value;
        }

        private static string ReadSecondLevel(XElement element)
        {
            return (string)element;
        }

        /// <summary>
        /// A missing first primary element makes the chained Element call throw, and the backup
        /// path is tried from the same row. If the first element exists but its child does not, no
        /// exception occurs and the result is null.
        /// </summary>
        private static string ReadSecondLevelWithBackup(XElement element, string[] attributes, string[] backupAttributes)
        {
            try
            {
                element = element.Element(attributes[0]).Element(attributes[1]);
            }
            catch
            {
                element = element.Element(backupAttributes[0]).Element(backupAttributes[1]);
            }
            return (string)element;
        }

        private static string ReadSysproAddress(XElement element, string attributeName)
        {
            string res = "";
            
            for (int i = 1; i <= 6; i += 1)
            {
                string addressLine = element.Element(attributeName + i.ToString()).Value.ToString();
                res += element.Element(attributeName + i.ToString()).Value.ToString();
                if (i<4)
                {
                    res += "\n";
                }
                else if(i<6 && addressLine!="")
                {
                    res += ",";
                }
                
            }

            return res;
        }

        /// <summary>
        /// Applies the same empty-to-default rule as strings, then hands the text to
        /// PrimitivesParser.As for a nullable value of TValue.
        /// </summary>
        private static TValue? ReadWithDefaultValue<TValue>(XElement element, string defaultValue)
            where TValue : struct
        {
            return PrimitivesParser.As<TValue>(ReadStringWithDefaultValue(element, defaultValue));
        }

        /// <summary>
        /// Address children come first, then Postal_Code children. The first three values become
        /// separate lines, and the rest are joined into a fourth line with ", " after dropping
        /// blanks: "1 Main","Park","Town","Region","" plus "1234" gives "1
        /// Main\nPark\nTown\nRegion, 1234". An all-blank result becomes null.
        /// </summary>
        private static string ReadAddress(XElement addressElement)
        {
            List<string> address = addressElement.Elements("Address").Concat(addressElement.Elements("Postal_Code")).Select(a => (string)a).ToList();
            string locality = string.Join(", ", address.Skip(3).Where(l => !string.IsNullOrWhiteSpace(l)));
            address = address.Take(3).ToList();
            address.Add(locality);
            string res = string.Join("\n", address);
            if (string.IsNullOrWhiteSpace(res))
            {
                res = null;
            }
            return res;
        }

        /// <summary>
        /// A missing element gives null, an id absent from users gives the text "Error user", and a
        /// known id gives its mapped name.
        /// </summary>
        private string ReadUserError(XElement userElement, IDictionary<int, string> users)
        {
            int? userId = (int?)userElement;
            if (userId.HasValue)
            {
                string res;
                if (users.TryGetValue(userId.Value, out res))
                {
                    return res;
                }
                else
                {
                    return "Error user";
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A missing or zero multiplier is read as 1, so the result is never zero.
        /// </summary>
        private decimal ReadUnitMultiplier(XElement element)
        {
            decimal? value = (decimal?)element;
            if (!value.HasValue || value.Value == decimal.Zero)
            {
                value = decimal.One;
            }
            return value.Value;
        }

        /// <summary>
        /// Skips priceNumber Sell_Price children and reads the next one's Inclusive or Exclusive
        /// value, according to the service configuration. First throws when there are fewer than
        /// priceNumber + 1 of them.
        /// </summary>
        private decimal? ReadPrice(XElement sellPricesElement, int priceNumber)
        {
           IEnumerable<XElement> sellPriceElements = sellPricesElement.Elements("Sell_Price").Skip(priceNumber);
           bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;
           return (decimal?)sellPriceElements.First().Element(pricesIncludeVAT ? "Inclusive" : "Exclusive");
        }
        
        /// <summary>
        /// Appends the unit only when it is non-empty, e.g. "Widget" and "500g" give "Widget -
        /// 500g".
        /// </summary>
        private static string ReadProductName(XElement nameElement, XElement unitElement)
        {
            string productString = (string)nameElement;
            string unitString = (string) unitElement;
            if (!string.IsNullOrEmpty(unitString))
            {
                productString = productString + " - " + unitString;
            }
            return productString;
        }
              

        private string ReadDefaultMultiplier(string defaultValue){
            return defaultValue;
        }

        private static string ReadDefaultUnit(string defaultValue)
        {
            return defaultValue;
        }

        /// <summary>
        /// Walks the names in order, one level each, and writes each name to Trace as it goes.
        /// </summary>
        private static string ReadItemAttribute(XElement element, string[] attributeNames)
        {
            for (int i = 0; i <= (attributeNames.Length - 1); i += 1)
            {
                Trace.WriteLine(attributeNames[i]);
                element = element.Element(attributeNames[i]);
            }
            return (string)element;
        }

        /// <summary>
        /// Walks the names the same way as ReadItemAttribute, starting from the Document child,
        /// with no tracing.
        /// </summary>
        private static string ReadDocumentAttribute(XElement element, string[] attributeNames)
        {
            for (int i = 0; i <= (attributeNames.Length - 1); i += 1)
            {
                element = element.Element(attributeNames[i]);
            }
            return (string)element;
        }


        private static string ReadBooleanValue(XElement element){
            if (element != null)
            {
                // The explicit conversion reads xsd:boolean text such as "true", "1" or "False";
                // any other text throws FormatException.
                if ((Boolean)element)
                {
                    return "true";
                }
                else
                {
                    return "false";
                }
            }
            else
            {
                // An absent element leaves the cell empty.
                return null;
            }
        }

        /// <summary>
        /// Joins the non-blank Module_Onhold children with commas, e.g. "Sales", "" and
        /// "Purchasing" give "Sales,Purchasing"; with none, the result is null.
        /// </summary>
        private static string ReadOnHoldStatus(XElement onHoldElement)
        {
            if (onHoldElement == null) return null;
            List<string> statusses = onHoldElement.Elements("Module_Onhold").Select(a => (string)a).ToList();
            string res = string.Join(",", statusses.Where(l => !string.IsNullOrWhiteSpace(l)));
            if (string.IsNullOrWhiteSpace(res))
            {
                res = null;
            }
            return res;
        }

        /// <summary>
        /// Uses the same join as ReadOnHoldStatus, over Telephone_Number children.
        /// </summary>
        private static string ReadTelephoneNumbers(XElement telephoneNumbersElement)
        {
            if (telephoneNumbersElement == null) return null;
            List<string> TelephoneNumbers = telephoneNumbersElement.Elements("Telephone_Number").Select(a => (string)a).ToList();
            string res = string.Join(",", TelephoneNumbers.Where(l => !string.IsNullOrWhiteSpace(l)));
            if (string.IsNullOrWhiteSpace(res))
            {
                res = null;
            }
            return res;
        }

        /// <summary>
        /// Here the first name is the parent element, which the caller has already resolved, the
        /// second the repeated child and the third the field. "Lines,Line,Qty" with skip 1 reads
        /// the second Line's Qty, and any gap yields "".
        /// </summary>
        private static string ReadMultipleColumns(XElement multipleColumnsElement, string[] attributeNames, int skipCols)
        {
           try
           {
               return multipleColumnsElement.Elements(attributeNames[1]).Skip(skipCols).First().Element(attributeNames[2]).Value.ToString();
           }
           catch
           {
               return "";
           }
            
        }

        /// <summary>
        /// Works relative to the row itself: the first name is the repeated child and the second
        /// the field.
        /// </summary>
        private static string ReadMultipleColumns2(XElement multipleColumnsElement, string[] attributeNames, int skipCols)
        {
            try
            {
                return multipleColumnsElement.Elements(attributeNames[0]).Skip(skipCols).First().Element(attributeNames[1]).Value.ToString();
            }
            catch
            {
                return "";
            }

        }
    }
}
