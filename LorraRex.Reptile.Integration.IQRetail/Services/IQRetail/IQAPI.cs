/*
 * Wraps the native IQEntAPI.DLL request and submit exports. Each public method builds an IQ_API
 * XML envelope with LINQ to XML, serialises it without formatting and passes it with its character
 * count to a P/Invoke entry point. ConvertAPIResponse then copies the native reply into a string
 * and frees the buffer. Every envelope built here starts with GetStandardElements, so credentials
 * go with each call, and any request text that is traced passes through MaskPassword first.
 * Request methods patch stray ampersands before parsing the reply, and throw IQAPIException on a
 * nonzero code; RequestGenericSQL instead writes RECORD attributes to a CSV file. Submit methods
 * turn ITableRow line items and lookup dictionaries into one sales order or quote document.
 */
using System.Runtime.InteropServices;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using LorraRex.Core.BasicTable;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;

namespace LorraRex.Reptile.Integration.IQRetail.Services.IQRetail
{
    /// <summary>
    /// Keeps no fields. Each call builds its own envelope and locals, and the only shared inputs
    /// are the static ServiceConfiguration settings.
    /// </summary>
    class IQAPI
    {
        /// <summary>
        /// Each import binds the export of the same name with stdcall, unless EntryPoint says
        /// otherwise. The Request and Submit imports take the request XML and its length, hand back
        /// a native result pointer and its length, and return a code that callers treat as success
        /// only when it is 0. MarshalAs LPStr overrides CharSet.Unicode for aParam, so that
        /// parameter is sent as ANSI text.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        private static extern void IQ_API_Test_Int(int aValue);
    
        /// <summary>
        /// Void test export that still returns text through the out pointer and length pair.
        /// TestPChar releases that text through ConvertAPIResponse.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        private static extern void IQ_API_Test_PChar([MarshalAs(UnmanagedType.LPStr)]string aParam,int aParamLength,out IntPtr aResult, ref int aResultLength);
    
        /// <summary>
        /// Releases a result buffer handed out by the DLL. ConvertAPIResponse calls it once per
        /// result, after copying the text out.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        private static extern void IQ_API_Free_PChar(IntPtr aChar);
    
        /// <summary>
        /// Takes no request XML, only the result pointer and length pair.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern void IQ_API_Query_Exports(out IntPtr aResult, ref int aResultLength);
        
        /// <summary>
        /// Shared by RequestStock, RequestStockCodes, RequestStockPictures,
        /// RequestStockPicturesByCode and RequestStockDetailsByCode. The Requested_Attributes list
        /// and the filter in each envelope decide what comes back.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Stock_Attributes([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Used by RequestDebtor, GetCustomerSalesCodes and GetCustomerDeliveryAddress, which
        /// differ only in the attributes they request.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Debtor_Attributes([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Called by RequestSalesOrder with an unfiltered envelope.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Document_Sales_Order([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
		/// <summary>
		/// Called by RequestSalesInvoices with a text filter on INVDATE.
		/// </summary>
		[DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Document_Invoice([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
		[DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Debtor_Journal([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Creditor_Journal([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Sales_Rep([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Debtor_Store_Departments([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

		/// <summary>
		/// Called by RequestDeals.
		/// </summary>
		[DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Stock_ContractPricing([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
		/// <summary>
		/// EntryPoint names IQ_API_Request_Stock_ContractPricing, so a call to
		/// IQ_API_Request_Promotion runs that same export under a second managed name.
		/// </summary>
		[DllImport("IQEntAPI.DLL", EntryPoint = "IQ_API_Request_Stock_ContractPricing", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Promotion([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
        /// <summary>
        /// Called by RequestDealsItemized.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_Stock_ContractPricing_Itemized([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Called by RequestGenericSQL, whose envelope carries the query text in IQ_SQL_Text.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Request_GenericSQL([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Debtor_Journal([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);
		
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Creditor_Journal([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Stock_Attributes([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Debtor_Attributes([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Used both by SubmitSalesOrder, which sends an envelope built here, and by
        /// SubmitSalesOrderXML, which sends the caller's text.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Document_Sales_Order([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Used both by SubmitSalesQuote, which sends a built envelope, and by SubmitSalesQuoteXML,
        /// which sends the caller's text.
        /// </summary>
        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Document_Quote([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        [DllImport("IQEntAPI.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int IQ_API_Submit_Document_Invoice([MarshalAs(UnmanagedType.LPStr)]string aParam, int aParamLength, out IntPtr aResult, ref int aResultLength);

        /// <summary>
        /// Returns the SHA-1 digest of message as 40 upper-case hex characters, two for each of the
        /// 20 digest bytes.
        /// </summary>
        public string GetSha1(string message)
        {
            // ASCII encoding turns each non-ASCII character into '?' before hashing, so strings
            // that differ only in such characters share a hash.
            byte[] seed = System.Text.Encoding.ASCII.GetBytes(message);
            byte[] hash = new SHA1Managed().ComputeHash(seed);

            // X2 pads each byte to two upper-case digits, so 0x0A becomes "0A". Joining with no
            // separator gives the 40-character string.
            return string.Join("", hash.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Re-encodes an image in its own format, shrinking it in steps of about 5% of the original
        /// size until the encoded bytes are at most 50000. If anything throws, it writes a console
        /// line and returns null. That covers undecodable input and a scale that reaches zero.
        /// </summary>
        public static byte[] Resize2Max50Kbytes(byte[] byteImageIn)
        {
            try
            {
                // Starts as the input array itself, so input of 50000 bytes or less skips the loop
                // and comes back as the same array. It is still decoded first, so non-image input
                // returns null whatever its size.
                byte[] resizedImage = byteImageIn;
                double scaleFactor = 1;

                // Decoded once; every pass below scales this same decoded image, not the previous
                // pass's output, so losses do not compound from pass to pass.
                System.Drawing.Image newImage = System.Drawing.Image.FromStream(new System.IO.MemoryStream(byteImageIn));
                // The first pass runs at scale 1, so an oversized image is first re-encoded at
                // full size; only if that is still over 50000 bytes does the shrinking begin.
                while (resizedImage.Length > 50000)
                {
                    Bitmap imgResized = new Bitmap(newImage, new Size((int)(newImage.Width * scaleFactor), (int)(newImage.Height * scaleFactor)));
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    // Saving with newImage.RawFormat keeps the input's codec, so a PNG is
                    // re-encoded as PNG and a JPEG as JPEG.
                    imgResized.Save(ms, newImage.RawFormat);
                    imgResized.Dispose();
                    resizedImage = ms.ToArray();
                    ms.Dispose();
                    ms.Close();
                    // Subtracts the float 0.05f, which widens to slightly more than 0.05, and the
                    // (int) casts truncate. A width of 1000 therefore goes 1000, 949, 899 and so
                    // on. The scale passes zero after 20 subtractions, so at most 20 sizes are
                    // tried before Bitmap rejects a zero size and the catch returns null.
                    scaleFactor -= 0.05f;
                }

                newImage.Dispose();
                return resizedImage;
            }
            catch
            {
                System.Console.WriteLine("Something went wrong while processing the images!");
                return null;
            }
        }

        /// <summary>
        /// Passes the value straight to the native test export; nothing is returned or checked.
        /// </summary>
        public void TestInt(int value)
        {
            IQ_API_Test_Int(value);
        }

        /// <summary>
        /// Sends test as ANSI text with its length and returns the DLL's reply text. A null test
        /// throws NullReferenceException at test.Length before any native call.
        /// </summary>
        public string TestPChar(string test)
        {
            IntPtr result;
            int resultLength = 0;

            // test.Length counts the UTF-16 characters of the managed string, which is then
            // marshalled as ANSI.
            IQ_API_Test_PChar(test, test.Length, out result, ref resultLength);
            return ConvertAPIResponse(result, resultLength);
        }

        /// <summary>
        /// Asks for debtors with an empty Requested_Attributes list and the api_rd_Debtors_Reps
        /// related data, unfiltered, and returns the whole reply as an XDocument. The code check
        /// comes before the escaping, so an IQAPIException carries the reply text as received.
        /// </summary>
        public XDocument RequestDebtor()
        {
            Trace.WriteLine("Requesting Customer Data");
            // Envelope shape shared by the debtor requests: IQ_API wraps a request element holding
            // the standard elements, the requested attributes, related data and a filter type.
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Debtor", GetStandardElements(),
										 new XElement("Requested_Attributes"),
                                         new XElement("Related_Data",
                                            new XElement("Related_Data_Item",
                                            new XElement("Related_Data_Identifier", "api_rd_Debtors_Reps"),
                                            new XElement("Text_Filter"))),
                                         new XElement("Filter_Type", "EAPIFilter_None")
                                            ));

            // Serialised without indentation. inputLength is this string's character count, and it
            // is what the native call receives as aParamLength.
            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

            // resultLength goes in as 0 and comes back set by the DLL. It must then be passed
            // unchanged to ConvertAPIResponse, which trims the copied text to it.
            int retVal = IQ_API_Request_Debtor_Attributes(message, inputLength, out result, ref resultLength);
            // Converting before the code check means the native buffer is copied and freed on
            // failure as well as on success.
            responseXML = ConvertAPIResponse(result, resultLength);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            // Escapes every bare ampersand, then the next line folds an escaped entity back. For
            // example, "A & B" becomes "A &amp; B", and an existing "&amp;" or "&lt;" goes to
            // "&amp;amp;" or "&amp;lt;" and back. These two lines must run in this order.
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Requests Debtor_Account and Normal_Representative for every debtor and maps each account
        /// to its representative text. Unlike RequestDebtor, the ampersand escaping runs before the
        /// code check, so the IQAPIException message holds the escaped text. GetOrderElements and
        /// GetQuoteElements read a dictionary of this shape, keyed by the customer in column 2.
        /// </summary>
        public Dictionary<string, string> GetCustomerSalesCodes()
        {
            Trace.WriteLine("Requesting Customer Rep Data");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Debtor", GetStandardElements(),
										 new XElement("Requested_Attributes", GetDebtorAttributes()),
                                         new XElement("Related_Data",
                                            new XElement("Related_Data_Item",
                                            new XElement("Related_Data_Identifier", "api_rd_Debtors_Reps"),
                                            new XElement("Text_Filter"))),
                                         new XElement("Filter_Type", "EAPIFilter_None")
                                            ));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

            int retVal = IQ_API_Request_Debtor_Attributes(message, inputLength, out result, ref resultLength);
            responseXML = ConvertAPIResponse(result, resultLength);
            // Same two-step ampersand escaping as in RequestDebtor; the two lines must stay in
            // this order.
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            // Walks IQ_API_Result, IQ_API_Result_Data and IQ_Root_XML. A missing level, or a
            // Debtor without either element, throws NullReferenceException, and two Debtors with
            // the same account make ToDictionary throw ArgumentException.
            return XDocument.Parse(responseXML).Element("IQ_API_Result").Element("IQ_API_Result_Data").Element("IQ_Root_XML").Elements("Debtor").ToDictionary(
                x => x.Element("Debtor_Account").Value, 
                x => x.Element("Normal_Representative").Value);
        }

        /// <summary>
        /// Same request as GetCustomerSalesCodes plus the Delivery_Address_Details attribute,
        /// mapped per account. XElement.Value joins all descendant text, so an address held in
        /// child elements comes back as one unseparated string. The order and quote builders look
        /// customers up in a dictionary of this shape with Single, so each customer on a batch
        /// needs an entry.
        /// </summary>
        public Dictionary<string, string> GetCustomerDeliveryAddress()
        {
            Trace.WriteLine("Requesting Customer Delivery Address Data");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Debtor", GetStandardElements(),
										 new XElement("Requested_Attributes", GetDebtorAttributes(), new XElement("Attribute", "Delivery_Address_Details")),
                                         new XElement("Related_Data",
                                            new XElement("Related_Data_Item",
                                            new XElement("Related_Data_Identifier", "api_rd_Debtors_Reps"),
                                            new XElement("Text_Filter"))),
                                         new XElement("Filter_Type", "EAPIFilter_None")
                                            ));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

            int retVal = IQ_API_Request_Debtor_Attributes(message, inputLength, out result, ref resultLength);
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            // Delivery_Address_Details is requested above; a Debtor without it throws
            // NullReferenceException.
            return XDocument.Parse(responseXML).Element("IQ_API_Result").Element("IQ_API_Result_Data").Element("IQ_Root_XML").Elements("Debtor").ToDictionary(
                x => x.Element("Debtor_Account").Value, 
                x => x.Element("Delivery_Address_Details").Value);
        }

        /// <summary>
        /// Requests the twelve GetStockElements attributes for all stock and returns the parsed
        /// reply.
        /// </summary>
        public XDocument RequestStock()
        {
			Trace.WriteLine("Requesting Product");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock", GetStandardElements(),
										 new XElement("Requested_Attributes", GetStockElements()),
										 new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Stock Attributes");
            int retVal = IQ_API_Request_Stock_Attributes(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
			// The reply is traced as received, before any patching.
			Trace.WriteLine(responseXML);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            // Swaps each char 160 for a plain space, one character for one, so the text length is
            // unchanged.
            responseXML = responseXML.Replace((char)160, ' ');
            // Same swap for char 65279. Both swaps run after the ampersand pass and leave the
            // markup itself alone.
            responseXML = responseXML.Replace((char)65279, ' ');
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Runs caller-supplied SQL through IQ_API_Request_GenericSQL and writes each RECORD
        /// element's attributes as one CSV row in Imports/filename under
        /// ServiceConfiguration.DropboxFolder. The SQL goes in as element text, so XElement escapes
        /// characters such as &lt; and &amp; for the envelope.
        /// </summary>
        public void RequestGenericSQL(string sql, string filename)
        {
			Trace.WriteLine("Requesting SQL API Response");
            XElement iqXml = new XElement("IQ_API",
			new XElement("IQ_API_Request_GenericSQL", GetStandardElements(),
			new XElement("IQ_SQL_Text", sql)
            ));
			// iqXml.ToString() here is the indented form; it is masked before tracing because it
			// carries the password.
			Trace.WriteLine(MaskPassword(iqXml.ToString()));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Attributes");
            int retVal = IQ_API_Request_GenericSQL(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
			Trace.WriteLine(responseXML);
            // A refused query's error reply, traced above, is not data: no file is written for it,
            // and the caller goes on with the next query.
            if (retVal != 0)
            {
                return;
            }
            // The entity references below are deleted, not replaced by characters.
            // XmlDocument.LoadXml throws on named entities it has no declaration for, such as
            // these. The two numeric references are valid XML but are removed as well. Unlike the
            // other requests, this reply gets no general ampersand escaping.
            responseXML = responseXML.Replace("&plusmn;", "");
            responseXML = responseXML.Replace("&#xb0;", "");
            responseXML = responseXML.Replace("&#176;", "");
            responseXML = responseXML.Replace("&deg;", "");
            responseXML = responseXML.Replace("&brvbar;", "");
            // Runs after the &brvbar; line. In the other order, this shorter pattern would strip
            // the front of each &brvbar; and leave its semicolon behind.
            responseXML = responseXML.Replace("&brvbar", "");
            responseXML = responseXML.Replace("&car;", "");
            responseXML = responseXML.Replace("&ret;", "");

            // Encodes the text in Encoding.Default and decodes the bytes as UTF-8. Where the
            // default encoding is UTF-8, the text comes back unchanged. Where it is a single-byte
            // code page, each character above 127 becomes a byte that UTF-8 reads as the
            // replacement character, unless nearby bytes happen to form a valid sequence.
            Byte[] tempBytes = Encoding.Default.GetBytes(responseXML);
            responseXML = Encoding.UTF8.GetString(tempBytes);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(responseXML);
			Trace.WriteLine(doc.ToString());

            // GetElementsByTagName matches RECORD at any depth, in document order; with no RECORD
            // elements, the file still gets written with an empty header row.
            XmlNodeList records = doc.GetElementsByTagName("RECORD");
		
			//need to add table headers first
			DataTable table = new DataTable();
			table.Clear();
			
			// First pass: gathers the union of attribute names over all records, in first-seen
			// order. Columns.Add(name) creates string-typed columns. Example: records with
			// attributes A, B and then B, C give the columns A, B, C.
			for(int j=0;j<records.Count;j++)
			{
				// InnerXml leaves out RECORD's own attributes and keeps only its content.
				// XDocument.Parse needs exactly one child element there, and Descendants then
				// yields that element and everything below it. Two attributes with the same local
				// name anywhere in one record make ToDictionary throw ArgumentException.
				Dictionary<string, string> validValues =
                    XDocument.Parse(records[j].InnerXml).Descendants()
                    .SelectMany(x => x.Attributes())
                    .ToDictionary(x => x.Name.LocalName, x => (string)x);
					
				foreach (KeyValuePair<string,string> a in validValues)
				{
					if (!(table.Columns.Contains(a.Key)))
					{
						Console.WriteLine("Adding header to datatable: {0}",a.Key);
						table.Columns.Add(a.Key);
					}
				}
			}
			
			// Second pass: parses each record again and lays its values out in column order. With
			// the example above, the second record becomes "", B, C.
			for(int j=0;j<records.Count;j++)
			{
				Dictionary<string, string> validValues =
                    XDocument.Parse(records[j].InnerXml).Descendants()
                    .SelectMany(x => x.Attributes())
                    .ToDictionary(x => x.Name.LocalName, x => (string)x);
				
				//Make sure you add the columns in correct order at each iteration
				object[] itemArray = new object[table.Columns.Count];
				// i tracks the column index as the foreach walks the columns, keeping itemArray
				// aligned with table.Columns.
				int i = 0;
				foreach (object colHeader in table.Columns)
				{
					try
					{
						//if key does not exist the thing just crashes!
						itemArray[i] = validValues[colHeader.ToString()];
					}
					catch
					{
						//value not found, set to blank
						itemArray[i] = "";
					}
					i++;
				}
				 
				// Rows.Add converts each array value to its column's type; every column here is a
				// string column.
				table.Rows.Add(itemArray);
			}
			
			// Path.Combine returns filename alone if it is an absolute path. File.CreateText
			// replaces any existing file of that name, and throws DirectoryNotFoundException if
			// the Imports folder does not exist.
			string resultPath = System.IO.Path.Combine(ServiceConfiguration.DropboxFolder, "Imports");
			resultPath = System.IO.Path.Combine(resultPath, filename);
			Console.WriteLine("Writing export file: " + resultPath.ToString());
			// Writes a header row of column names, then one record per DataRow; the using blocks
			// flush and close the file even if a write throws.
			using (var sw = System.IO.File.CreateText(resultPath))
			using (var csv = new CsvHelper.CsvWriter(sw))
			{
				// Write columns
				foreach (DataColumn column in table.Columns)
				{
					csv.WriteField(column.ColumnName);
				}
				csv.NextRecord();

				// Write row values
				foreach (DataRow row in table.Rows)
				{
					for(int i=0;i<table.Columns.Count;i++)
					{
						//resize pictures if they are > 50k bytes
						if (row[i].GetType().Name == "Byte[]")
						{	
							Console.WriteLine("Found bytearray");
							row[i] = Resize2Max50Kbytes((Byte[])row[i]);
						}
						
						csv.WriteField(row[i]);
					}
					csv.NextRecord();
				}
			}
        }

        /// <summary>
        /// Requests unfiltered contract pricing and returns the parsed reply, with the same
        /// ampersand and character patching as RequestStock.
        /// </summary>
        public XDocument RequestDeals()
        {
			Trace.WriteLine("Requesting Deals");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock_ContractPricing", GetStandardElements(),
                                         new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Attributes");
            int retVal = IQ_API_Request_Stock_ContractPricing(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
			Trace.WriteLine(responseXML);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            responseXML = responseXML.Replace((char)160, ' ');
            responseXML = responseXML.Replace((char)65279, ' ');
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

		/// <summary>
		/// Itemized form of RequestDeals, with the same patching; it also traces the request text,
		/// masked.
		/// </summary>
		public XDocument RequestDealsItemized()
        {
			Trace.WriteLine("Requesting Deals");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock_ContractPricing_Itemized", GetStandardElements(),
										 new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
			Trace.WriteLine(MaskPassword(message));
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Attributes");
            int retVal = IQ_API_Request_Stock_ContractPricing_Itemized(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
			Trace.WriteLine(responseXML);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            responseXML = responseXML.Replace((char)160, ' ');
            responseXML = responseXML.Replace((char)65279, ' ');
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }
		
        /// <summary>
        /// Requests only Stock_Code for all stock. It swaps char 65279 for a space but leaves char
        /// 160 as it is, unlike RequestStock.
        /// </summary>
        public XDocument RequestStockCodes()
        {
            Trace.WriteLine("Requesting Product Codes");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock", GetStandardElements(),
										 new XElement("Requested_Attributes", GetStockCodeElements()),
										 new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Stock Codes");
            int retVal = IQ_API_Request_Stock_Attributes(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            responseXML = responseXML.Replace((char)65279, ' ');
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Requests Stock_Code, Picture_Name and Picture for all stock, with only the ampersand
        /// patching applied before parsing.
        /// </summary>
        public XDocument RequestStockPictures()
        {
			Trace.WriteLine("Requesting Product Pictures");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock", GetStandardElements(),
										 new XElement("Requested_Attributes", GetStockPictureElements()),
										 new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Stock Attributes");
            int retVal = IQ_API_Request_Stock_Attributes(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Same attributes as RequestStockPictures, narrowed by an XML filter to Stock_Code equal
        /// to StockCode. The code goes in as element text, so XElement escapes any markup
        /// characters in it.
        /// </summary>
        public XDocument RequestStockPicturesByCode(string StockCode)
        {
			Trace.WriteLine("Requesting Product Picture");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Stock", GetStandardElements(),
										 new XElement("Requested_Attributes", GetStockPictureElements()),
										 new XElement("Filter_Type", "EAPIFilter_XML"),
                                         new XElement("XML_Filter",
                                         new XElement("XML_Filter_Part", GetFilterStockPictures(StockCode))
                                         )));

							
			Trace.WriteLine(MaskPassword(iqXml.ToString()));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Stock Attributes");
            int retVal = IQ_API_Request_Stock_Attributes(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
			Trace.WriteLine(responseXML);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Requests the full GetStockElements set for one product, filtered by Stock_Code equal to
        /// productCode through GetFilterStockDetails. The reply is parsed without the character
        /// swaps that RequestStock applies.
        /// </summary>
        public XDocument RequestStockDetailsByCode(string productCode)
        {
            Trace.WriteLine("Getting details for product: " + productCode);
            XElement iqXml = new XElement("IQ_API",
                                    new XElement("IQ_API_Request_Stock", GetStandardElements(),
                                         new XElement("Requested_Attributes", GetStockElements()),
                                         new XElement("Filter_Type", "EAPIFilter_XML"),
                                         new XElement("XML_Filter",
                                         new XElement("XML_Filter_Part", GetFilterStockDetails(productCode))
                                         )));


            Trace.WriteLine(MaskPassword(iqXml.ToString()));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

            Trace.WriteLine("Requesting Stock Attributes");
            int retVal = IQ_API_Request_Stock_Attributes(message, inputLength, out result, ref resultLength);
            Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }


        /// <summary>
        /// Requests all sales orders, unfiltered. The reply is traced after the ampersand patching,
        /// whereas the stock requests trace it raw.
        /// </summary>
        public XDocument RequestSalesOrder()
        {
			Trace.WriteLine("Requesting Sales Orders");
            XElement iqXml = new XElement("IQ_API",
									new XElement("IQ_API_Request_Document_Sales_Order", GetStandardElements(),
										 new XElement("Filter_Type", "EAPIFilter_None"))
                                         );

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength = message.Length;

			Trace.WriteLine("Requesting Stock Attributes");
            int retVal = IQ_API_Request_Document_Sales_Order(message, inputLength, out result, ref resultLength);
			Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
			Trace.WriteLine(responseXML);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Limits invoices with the text filter INVDATE &gt; 'yyyy-MM-dd', where the date is today
        /// minus IQInvoiceDays. With 30, the filter names the day 30 days before today, and the
        /// strict &gt; is passed to the DLL as written. A negative setting moves the start date
        /// into the future.
        /// </summary>
        public XDocument RequestSalesInvoices()
        {
			int days = ServiceConfiguration.IQInvoiceDays;
			DateTime startDate = DateTime.Today.AddDays(-days);
			// The custom format gives only digits and dashes, so the quoted literal inside
			// Text_Filter needs no escaping.
			string start = startDate.ToString("yyyy-MM-dd");

			IntPtr result;
            string responseXML;
            int resultLength = 0;
            int inputLength;
			int retVal;
           
            Trace.WriteLine("Requesting Sales Invoices");
            XElement iqXml = new XElement("IQ_API",
                                    new XElement("IQ_API_Request_Document_Invoice", GetStandardElements(),
                                         new XElement("Filter_Type", "EAPIFilter_Text"),
                                         new XElement("Text_Filter", "INVDATE > '" + start + "'")));
            
            Trace.WriteLine(MaskPassword(iqXml.ToString()));

            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            Trace.WriteLine(MaskPassword(message));

            inputLength = message.Length;

            Trace.WriteLine("Requesting invoice Attributes");
            retVal = IQ_API_Request_Document_Invoice(message, inputLength, out result, ref resultLength);
            Trace.WriteLine("Converting API Response");
            responseXML = ConvertAPIResponse(result, resultLength);
            responseXML = responseXML.Replace("&", "&amp;");
            responseXML = Regex.Replace(responseXML, "&amp;(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);", "&$1;");
            Trace.WriteLine(responseXML);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, responseXML);
            }
            return XDocument.Parse(responseXML);
        }

        /// <summary>
        /// Wraps the order built by GetSalesOrderElement with credentials and the configured
        /// override flags, submits it, traces the reply, and throws IQAPIException on a nonzero
        /// code. A lookup or cast failure inside the builders throws before the DLL is called, so
        /// nothing is sent for that batch.
        /// </summary>
        public void SubmitSalesOrder(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string,string> customerSalesCodes, Dictionary<string,string> deliveryAddressDetails)
        {
            XElement iqXml = new XElement("IQ_API",
							new XElement("IQ_API_Submit_Document_Sales_Order", GetStandardElements(),
                            new XElement("IQ_Overrides", GetOverrideElements()),
							new XElement("IQ_Submit_Data", GetSalesOrderElement(lineItems, honeybeeUsers, warehouses, customerSalesCodes, deliveryAddressDetails))
						));
			Trace.WriteLine("messageXML built");
			string message = iqXml.ToString(SaveOptions.DisableFormatting);
			// The envelope carries the password, so it is traced only through MaskPassword.
			Trace.WriteLine(MaskPassword(message));
            IntPtr result;
            string returnValue;
            int resultLength = 0;
            int inputLength = message.Length;

            // The reply is converted, freed and traced whatever the code; on a nonzero code the
            // exception carries that same text.
            int retVal = IQ_API_Submit_Document_Sales_Order(message, inputLength, out result, ref resultLength);
            returnValue = ConvertAPIResponse(result, resultLength);
            Trace.WriteLine(returnValue);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, returnValue);
            }
        }

        /// <summary>
        /// Sends caller-built XML unchanged. Nothing is added here, so the text must already hold
        /// the full IQ_API envelope, credentials included.
        /// </summary>
        public void SubmitSalesOrderXML(string message)
        {
			Trace.WriteLine(MaskPassword(message));
            IntPtr result;
            string returnValue;
            int resultLength = 0;
            int inputLength = message.Length;

            int retVal = IQ_API_Submit_Document_Sales_Order(message, inputLength, out result, ref resultLength);
            returnValue = ConvertAPIResponse(result, resultLength);
            Trace.WriteLine(returnValue);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, returnValue);
            }
        }

        /// <summary>
        /// Wraps the order in IQ_Root_XML under an identification block. Only Company_Code and
        /// Company_Name are filled, both from CompanyNumber; the other company fields are sent
        /// empty.
        /// </summary>
        private static XElement GetSalesOrderElement(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string,string> customerSalesCodes, Dictionary<string,string> deliveryAddressDetails)
        {
            XElement order = new XElement("IQ_Root_XML",
                                    new XElement("IQ_Identification_Info",
                                    new XElement("Company_Store_ID"),
									new XElement("Company_Code", ServiceConfiguration.CompanyNumber),
									new XElement("Company_Name", ServiceConfiguration.CompanyNumber),
									new XElement("Company_Address1"),
									new XElement("Company_Address2"),
									new XElement("Company_Address3"),
									new XElement("Company_Address4"),
									new XElement("Company_Telephone1"),
									new XElement("Company_Telephone2"),
									new XElement("Company_Fax"),
									new XElement("Company_Email"),
									new XElement("Company_Tax"),
									new XElement("Company_Registration_Number"),
									new XElement("Company_Customs_Code")),
									GetOrderElements(lineItems, honeybeeUsers, warehouses, customerSalesCodes, deliveryAddressDetails));
			Trace.WriteLine("Built the salesOrderXML");
            return order;
        }

        /// <summary>
        /// Treats every row in lineItems as one line of a single order, and each row adds one item.
        /// Header values such as number, date, customer, reference, rep, delivery details, discount
        /// and long description are overwritten by each row, so the last row's values are sent. The
        /// returned list holds exactly one Sales_Order element.
        /// </summary>
        private static IEnumerable<XElement> GetOrderElements(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string,string> customerSalesCodes, Dictionary<string,string> deliveryAddressDetails)
        {
            var retVal = new List<XElement>();

            var itemsInfo = new Dictionary<int, IList<string>>();
            string number = null;
            string date = null;
            string customer = null;
            string reference = null;
			string salesRepId = null;
            string deliveryInformation = null;
            string longDescription = "";
            string discountPercent = "0";
            // warehouse changes only on a row with a non-empty name, so it keeps the last such
            // row's key. discountPercent stays "0" unless UseIQDiscountPercentage is on, in which
            // case each row sets its own.
            int? warehouse = null;
            double discount = 0;
            int itemNumber = 0;
            bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;
            double totalAmount = 0;

            Trace.WriteLine("Starting the processing of the order");
            foreach (ITableRow lineItem in lineItems)
            {
                itemNumber++;
                // Columns read: 0 order number, 1 date, 2 customer account, 4 reference, 5 value
                // matched against honeybeeUsers, 6 warehouse name, 7 discount, 8 product code, 10
                // quantity, 12 unit price, 15 long description, 17 item discount percent, 18
                // delivery address override. A null in column 0 throws NullReferenceException
                // here.
                number = lineItem[0].ToString();
                longDescription = (string)lineItem[15];
				
				// A DateTime cell is formatted directly; any other value falls into the catch as
				// text. There, slashes become dashes and the result must parse exactly as
				// yyyy-MM-dd, so yyyy/MM/dd passes while dd/MM/yyyy throws FormatException. A null
				// cell fails in both branches and throws out of the catch.
				try
				{
					date = ((DateTime)lineItem[1]).ToString("yyyy-MM-dd");
				}
				catch
				{
					date = (string)lineItem[1];
					date = date.Replace("/", "-");
					date = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
				}
	
                customer = (string)lineItem[2];
                reference = (string)lineItem[4];
                // Single throws InvalidOperationException when the customer has no entry. This
                // lookup runs even when OverrideIQDeliveryAddress then replaces the value with
                // column 18.
                deliveryInformation = deliveryAddressDetails.Where(u => u.Key == (string)lineItem[2]).Single().Value;
                if (ServiceConfiguration.OverrideIQDeliveryAddress)
                {
                    deliveryInformation = Convert.ToString(lineItem[18]);
                }
                // With UseServerRepIDForOrders on, the rep comes from customerSalesCodes by
                // customer account. Otherwise column 5 must match exactly one honeybeeUsers value,
                // and that entry's integer key becomes the rep number. No match, or more than one,
                // throws InvalidOperationException.
                if (ServiceConfiguration.UseServerRepIDForOrders)
                {
                    salesRepId = customerSalesCodes.Where(u => u.Key == (string)lineItem[2]).Single().Value;
                }
                else
                {
                    salesRepId = honeybeeUsers.Where(u => u.Value == (string)lineItem[5]).Single().Key.ToString();
                }
                string warehouseName = (string)lineItem[6];
                if (warehouseName != null && warehouseName.Length > 0)
                {
                    // The name must match exactly one warehouses value, or Single throws; that
                    // entry's integer key is what goes into the Warehouse element.
                    warehouse = warehouses.Where(w => w.Value == warehouseName).Single().Key;
                }
                // Unboxing casts: column 7, column 10 and a non-null column 12 must hold boxed
                // doubles. A boxed int or decimal throws InvalidCastException.
                discount = (double)lineItem[7];
                string productCode = (string)lineItem[8];
                double quantity = (double)lineItem[10];
                double unitPrice = (lineItem[12] != null) ? (double)lineItem[12] : 0;
                // Example: a quantity of 50 with a unit price of 2 gives 100. A null
                // lineItem[12] counts as 0, which makes the line 0.
                double lineTotal = quantity * unitPrice;
                if (ServiceConfiguration.UseIQDiscountPercentage)
                {
                    discountPercent = Convert.ToString(lineItem[17]);
                }

                totalAmount += lineTotal;

                // Positional record read by GetItemElements: 0 product code, 1 quantity, 2 unit
                // price, 3 and 4 line total, 5 discount percent. Convert.ToString formats the
                // numbers with the current culture.
                List<string> itemInfo = new List<string>{ productCode, Convert.ToString(quantity), Convert.ToString(unitPrice), Convert.ToString(lineTotal), Convert.ToString(lineTotal), discountPercent };

                // Keys run 1, 2, 3 and on in row order, so Total_Number_Of_Items below equals the
                // row count.
                itemsInfo[itemNumber] = itemInfo;
            }
			Trace.WriteLine("Received all the data");
            // Applies the last row's header discount to the summed line totals. Example: lines
            // totalling 200 with a discount of 10 give 200 / 100 * 90 = 180. The item lines
            // themselves carry totals before this discount.
            double docTotal = totalAmount / 100 * (100 - discount);
            // With no rows, the same document is still built: null header values become empty
            // elements, Total_Number_Of_Items and Document_Total are 0 and Items is empty.
            // XElement writes typed values such as docTotal, discount and the VAT flag in
            // invariant XML form (true or false, dot decimals). Delivery_Address_Information and
            // Delivery_Method both carry deliveryInformation.
            var order = new XElement("Sales_Order",
                            new XElement("Document",
                            new XElement("Document_Number"),
                            new XElement("Delivery_Address_Information", deliveryInformation),
                            new XElement("Order_Number", number),
                            new XElement("Delivery_Method", deliveryInformation),
                            new XElement("Delivery_Note_Number"),
                            new XElement("Total_Vat", "0"),
                            new XElement("Discount_Percentage", discount),
                            new XElement("Discount_Type", "Percentage"),
                            new XElement("Discount_Amount", "0"),
                            new XElement("Long_Description", longDescription),
                            new XElement("Document_Total", docTotal),
                            new XElement("Total_Number_Of_Items", itemNumber),
                            new XElement("Document_Description", reference ?? ""),
                            new XElement("Print_Layout", "1"),
                            new XElement("Warehouse", (warehouse.HasValue) ? Convert.ToString(warehouse) : ""),
                            new XElement("Cashier_Number", ServiceConfiguration.DefaultCashierNumber),
                            new XElement("Document_Includes_VAT", pricesIncludeVAT),
                            new XElement("Currency", "ZAR"),
                            new XElement("Currency_Rate", "1"),
                            new XElement("Internal_Order_Number"),
                            new XElement("Store_Department"),
                            new XElement("Document_Terms", "Not Applicable"),
                            new XElement("Extra_Charges_Information"),
                            new XElement("Debtor_Account", customer),
                            new XElement("Sales_Representative_Number", salesRepId),
							new XElement("Order_Information",
							new XElement("Order_Date", date),
							new XElement("Expected_Date", date),
							new XElement("Credit_Approver_Number", "0")
							)),
                            new XElement("Items", GetItemElements(itemsInfo)));
				Trace.WriteLine("Converted to xml");
                // retVal gains this single order; the caller places it after
                // IQ_Identification_Info inside IQ_Root_XML.
                retVal.Add(order);
            return retVal;
        }

        /// <summary>
        /// Quote counterpart of SubmitSalesOrder, with the same envelope, overrides, tracing and
        /// error handling. GetSalesQuoteElement supplies the data and IQ_API_Submit_Document_Quote
        /// receives it.
        /// </summary>
        public void SubmitSalesQuote(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string, string> customerSalesCodes,Dictionary<string, string> deliveryAddressDetails)
        {
            XElement iqXml = new XElement("IQ_API",
                            new XElement("IQ_API_Submit_Document_Quote", GetStandardElements(),
                            new XElement("IQ_Overrides", GetOverrideElements()),
                            new XElement("IQ_Submit_Data", GetSalesQuoteElement(lineItems, honeybeeUsers, warehouses, customerSalesCodes, deliveryAddressDetails))
                        ));
            Trace.WriteLine("messageXML built");
            string message = iqXml.ToString(SaveOptions.DisableFormatting);
            Trace.WriteLine(MaskPassword(message));
            IntPtr result;
            string returnValue;
            int resultLength = 0;
            int inputLength = message.Length;

            int retVal = IQ_API_Submit_Document_Quote(message, inputLength, out result, ref resultLength);
            returnValue = ConvertAPIResponse(result, resultLength);
            Trace.WriteLine(returnValue);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, returnValue);
            }
        }

        /// <summary>
        /// Quote counterpart of SubmitSalesOrderXML; the caller's text is sent unchanged and must
        /// hold the full envelope.
        /// </summary>
        public void SubmitSalesQuoteXML(string message)
        {
            Trace.WriteLine(MaskPassword(message));
            IntPtr result;
            string returnValue;
            int resultLength = 0;
            int inputLength = message.Length;

            int retVal = IQ_API_Submit_Document_Quote(message, inputLength, out result, ref resultLength);
            returnValue = ConvertAPIResponse(result, resultLength);
            Trace.WriteLine(returnValue);
            if (retVal != 0)
            {
                throw new IQAPIException(retVal, returnValue);
            }
        }

        /// <summary>
        /// Same identification block as GetSalesOrderElement, wrapped around the quote from
        /// GetQuoteElements.
        /// </summary>
        private static XElement GetSalesQuoteElement(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string, string> customerSalesCodes, Dictionary<string, string> deliveryAddressDetails)
        {
            XElement order = new XElement("IQ_Root_XML",
                                    new XElement("IQ_Identification_Info",
                                    new XElement("Company_Store_ID"),
                                    new XElement("Company_Code", ServiceConfiguration.CompanyNumber),
                                    new XElement("Company_Name", ServiceConfiguration.CompanyNumber),
                                    new XElement("Company_Address1"),
                                    new XElement("Company_Address2"),
                                    new XElement("Company_Address3"),
                                    new XElement("Company_Address4"),
                                    new XElement("Company_Telephone1"),
                                    new XElement("Company_Telephone2"),
                                    new XElement("Company_Fax"),
                                    new XElement("Company_Email"),
                                    new XElement("Company_Tax"),
                                    new XElement("Company_Registration_Number"),
                                    new XElement("Company_Customs_Code")),
                                    GetQuoteElements(lineItems, honeybeeUsers, warehouses, customerSalesCodes, deliveryAddressDetails));
            Trace.WriteLine("Built the salesQuoteXML");
            return order;
        }

        /// <summary>
        /// Row handling, lookups, totals and failure cases match GetOrderElements step for step.
        /// Only the output differs: Sales_Quote, Quote_Number, Internal_Quote_Number and
        /// Quote_Information with Quote_Date take the places of their order counterparts.
        /// </summary>
        private static IEnumerable<XElement> GetQuoteElements(IEnumerable<ITableRow> lineItems, IDictionary<int, string> honeybeeUsers, IDictionary<int, string> warehouses, Dictionary<string,string> customerSalesCodes, Dictionary<string,string> deliveryAddressDetails)
        {
            var retVal = new List<XElement>();

            var itemsInfo = new Dictionary<int, IList<string>>();
            string number = null;
            string date = null;
            string customer = null;
            string reference = null;
            string salesRepId = null;
            string deliveryInformation = null;
            string longDescription = "";
            string discountPercent = "0";
            int? warehouse = null;
            double discount = 0;
            int itemNumber = 0;
            bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;
            double totalAmount = 0;

            Trace.WriteLine("Starting the processing of the order");
            foreach (ITableRow lineItem in lineItems)
            {
                itemNumber++;
                number = lineItem[0].ToString();
                longDescription = (string)lineItem[15];

                try
                {
                    date = ((DateTime)lineItem[1]).ToString("yyyy-MM-dd");
                }
                catch
                {
                    date = (string)lineItem[1];
                    date = date.Replace("/", "-");
                    date = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                }

                customer = (string)lineItem[2];
                reference = (string)lineItem[4];
                // As for orders, a customer missing from deliveryAddressDetails throws here, even
                // if the override then replaces the address.
                deliveryInformation = deliveryAddressDetails.Where(u => u.Key == (string)lineItem[2]).Single().Value;
                if (ServiceConfiguration.OverrideIQDeliveryAddress)
                {
                    deliveryInformation = Convert.ToString(lineItem[18]);
                }
                if (ServiceConfiguration.UseServerRepIDForOrders)
                {
                    salesRepId = customerSalesCodes.Where(u => u.Key == (string)lineItem[2]).Single().Value;
                }
                else
                {
                    salesRepId = honeybeeUsers.Where(u => u.Value == (string)lineItem[5]).Single().Key.ToString();
                }
                string warehouseName = (string)lineItem[6];
                if (warehouseName != null && warehouseName.Length > 0)
                {
                    warehouse = warehouses.Where(w => w.Value == warehouseName).Single().Key;
                }
                discount = (double)lineItem[7];
                string productCode = (string)lineItem[8];
                double quantity = (double)lineItem[10];
                double unitPrice = (lineItem[12] != null) ? (double)lineItem[12] : 0;
                double lineTotal = quantity * unitPrice;
                if (ServiceConfiguration.UseIQDiscountPercentage)
                {
                    discountPercent = Convert.ToString(lineItem[17]);
                }

                totalAmount += lineTotal;

                List<string> itemInfo = new List<string> { productCode, Convert.ToString(quantity), Convert.ToString(unitPrice), Convert.ToString(lineTotal), Convert.ToString(lineTotal), discountPercent };

                itemsInfo[itemNumber] = itemInfo;
            }
            Trace.WriteLine("Received all the data");
            // Same rule as for orders: lines totalling 200 with a discount of 10 give 180, using
            // the last row's discount.
            double docTotal = totalAmount / 100 * (100 - discount);
            var order = new XElement("Sales_Quote",
                            new XElement("Document",
                            new XElement("Document_Number"),
                            new XElement("Delivery_Address_Information", deliveryInformation),
                            new XElement("Quote_Number", number),
                            new XElement("Delivery_Method", deliveryInformation),
                            new XElement("Delivery_Note_Number"),
                            new XElement("Total_Vat", "0"),
                            new XElement("Discount_Percentage", discount),
                            new XElement("Discount_Type", "Percentage"),
                            new XElement("Discount_Amount", "0"),
                            new XElement("Long_Description", longDescription),
                            new XElement("Document_Total", docTotal),
                            new XElement("Total_Number_Of_Items", itemNumber),
                            new XElement("Document_Description", reference ?? ""),
                            new XElement("Print_Layout", "1"),
                            new XElement("Warehouse", (warehouse.HasValue) ? Convert.ToString(warehouse) : ""),
                            new XElement("Cashier_Number", ServiceConfiguration.DefaultCashierNumber),
                            new XElement("Document_Includes_VAT", pricesIncludeVAT),
                            new XElement("Currency", "ZAR"),
                            new XElement("Currency_Rate", "1"),
                            new XElement("Internal_Quote_Number"),
                            new XElement("Store_Department"),
                            new XElement("Document_Terms", "Not Applicable"),
                            new XElement("Extra_Charges_Information"),
                            new XElement("Debtor_Account", customer),
                            new XElement("Sales_Representative_Number", salesRepId),
                            new XElement("Quote_Information",
                            new XElement("Quote_Date", date),
                            new XElement("Expected_Date", date),
                            new XElement("Credit_Approver_Number", "0")
                            )),
                            new XElement("Items", GetItemElements(itemsInfo)));
            Trace.WriteLine("Converted to xml");
            retVal.Add(order);
            return retVal;
        }

        /// <summary>
        /// Turns each positional record from the order or quote builder into an Item element. When
        /// PricesIncludeVAT is true, the unit price and line total go into the Inclusive elements
        /// and the Exclusive ones get "0"; when false, the reverse. List_Price always carries the
        /// unit price, and the volumetric values, Custom_Cost and Invoiced_Quantity are fixed at
        /// "0".
        /// </summary>
        private static IEnumerable<XElement> GetItemElements(IDictionary<int, IList<string>> itemsInfo)
        {
            var result = new List<XElement>();
            bool pricesIncludeVAT = ServiceConfiguration.PricesIncludeVAT;

            foreach (int itemNo in itemsInfo.Keys)
            {
                IList<string> itemInfo = itemsInfo[itemNo];
                var item = new XElement("Item",
                           new XElement("Stock_Code", itemInfo[0]),
                           new XElement("Comment"),
                           new XElement("Quantity", itemInfo[1]),
                           new XElement("Volumetrics",
                               new XElement("Units", "0"),
                               new XElement("Volume_Length", "0"),
                               new XElement("Volume_Width", "0"),
                               new XElement("Volume_Height", "0"),
                               new XElement("Volume_Quantity", "0"),
                               new XElement("Volume_Value", "0")),
                           new XElement("Item_Price_Inclusive", (pricesIncludeVAT ? itemInfo[2] : "0")),
                           new XElement("Item_Price_Exclusive", (pricesIncludeVAT ? "0" : itemInfo[2])),
                           new XElement("Discount_Percentage", itemInfo[5]),
                           new XElement("Line_Total_Inclusive", (pricesIncludeVAT ? itemInfo[3] : "0")),
                           new XElement("Line_Total_Exclusive", (pricesIncludeVAT ? "0" : itemInfo[3])),
                           new XElement("Custom_Cost", "0"),
                           new XElement("List_Price", itemInfo[2]),
                           new XElement("Invoiced_Quantity", "0")
                           );
                result.Add(item);
            }
            return result;
        }
		
		/// <summary>
		/// Adds one IQ_Import_Data_Error element for each enabled setting, in the order negative
		/// stock, account on hold, stock on hold. With all three off, the IQ_Overrides element is
		/// sent empty.
		/// </summary>
		private static IEnumerable<XElement> GetOverrideElements()
		{
			var result = new List<XElement>();
			if(ServiceConfiguration.OverrideNegativeStock)
				result.Add(new XElement("IQ_Import_Data_Error", "ideNegativeStock"));
			
			if(ServiceConfiguration.OverrideAccountOnHold)
				result.Add(new XElement("IQ_Import_Data_Error", "ideAccountOnHold"));
			
			if(ServiceConfiguration.OverrideStockOnHold)
				result.Add(new XElement("IQ_Import_Data_Error", "ideStockOnHold"));
			Trace.WriteLine("GetOverrideElements Completed");
			return result;
		}

        /// <summary>
        /// Builds the header shared by every envelope created in this class: company, terminal,
        /// user number and password from ServiceConfiguration, plus an IQ_Fallback block of type
        /// iqSOR with one apiitSubmitError instruction. Each call creates fresh elements, so each
        /// envelope gets its own copies.
        /// </summary>
        private static IEnumerable<XElement> GetStandardElements()
        {
            var result = new List<XElement>();
            result.Add(new XElement("IQ_Company_Number", ServiceConfiguration.CompanyNumber));
            result.Add(new XElement("IQ_Terminal_Number", ServiceConfiguration.TerminalNumber));
            result.Add(new XElement("IQ_User_Number", ServiceConfiguration.UserNumber));
            // The password goes into every envelope built here; MaskPassword relies on this exact
            // element name to hide it in traces.
            result.Add(new XElement("IQ_User_Password", ServiceConfiguration.UserPassword));
			result.Add(new XElement("IQ_Fallback", 
					new XElement("IQ_Fallback_Type", "iqSOR"),
					new XElement("IQ_Instruction_Set",
							new XElement("IQ_Instruction",
							new XElement("Instruction_Type", "apiitSubmitError")))));
            return result;
        }

        /// <summary>
        /// The twelve attributes requested by RequestStock and RequestStockDetailsByCode.
        /// </summary>
        private static IEnumerable<XElement> GetStockElements()
        {
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Stock_Code"),
                new XElement("Attribute", "Description"),
                new XElement("Attribute", "Extended_Description"),
                new XElement("Attribute", "Pack_Size"),
                new XElement("Attribute", "Pack_Description"),
                new XElement("Attribute", "Onhand"),
                new XElement("Attribute", "Major_Department"),
                new XElement("Attribute", "Minor_Department"),
                new XElement("Attribute", "Barcode"),
                new XElement("Attribute", "Work_In_Progress_Quantity"),
                new XElement("Attribute", "LayBye_Onhand"),
                new XElement("Attribute", "Sales_Order")
            };
            return result;
        }

        /// <summary>
        /// Single-attribute list used by RequestStockCodes.
        /// </summary>
        private static IEnumerable<XElement> GetStockCodeElements()
        {
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Stock_Code")
            };
            return result;
        }

        /// <summary>
        /// Debtor_Account and Normal_Representative. GetCustomerSalesCodes and
        /// GetCustomerDeliveryAddress key their dictionaries on the first of these.
        /// </summary>
        private static IEnumerable<XElement> GetDebtorAttributes()
        {
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Debtor_Account"),
                new XElement("Attribute", "Normal_Representative")
            };
            return result;
        }


        /// <summary>
        /// Attribute list shared by RequestStockPictures and RequestStockPicturesByCode.
        /// </summary>
        private static IEnumerable<XElement> GetStockPictureElements()
        {
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Stock_Code"),
                new XElement("Attribute", "Picture_Name"),
                new XElement("Attribute", "Picture")
            };
            return result;
        }

        //---------------------------------------------Pictures Filter-----------------------------------------------
        private static IEnumerable<XElement> GetFilterStockPictures(string Code)
        {
            // One filter part: Stock_Code opEquals Code, with Code passed as a string operand.
            // GetFilterStockDetails builds the same part.
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Stock_Code"),
                new XElement("Operator", "opEquals"),
                new XElement("Operands", new XElement("Operand",
                                                      new XElement("Operand_Value", Code),
                                                      new XElement("Operand_Type", "opTypeString")))
            };
            return result;
        }

        /// <summary>
        /// Same filter part as GetFilterStockPictures; used by RequestStockDetailsByCode.
        /// </summary>
        private static IEnumerable<XElement> GetFilterStockDetails(string Code)
        {
            var result = new List<XElement>()
            {
                new XElement("Attribute", "Stock_Code"),
                new XElement("Operator", "opEquals"),
                new XElement("Operands", new XElement("Operand",
                                                      new XElement("Operand_Value", Code),
                                                      new XElement("Operand_Type", "opTypeString")))
            };
            return result;
        }

        /// <summary>
        /// Replaces the content of every IQ_User_Password element with *** before text is traced,
        /// and returns null unchanged. The lazy .*? stops at the first closing tag, and Singleline
        /// lets it span line breaks, so indented and unformatted envelopes are both masked.
        /// Example: &lt;IQ_User_Password&gt;abc&lt;/IQ_User_Password&gt; becomes
        /// &lt;IQ_User_Password&gt;***&lt;/IQ_User_Password&gt;.
        /// </summary>
        private static string MaskPassword(string xml)
        {
            if (xml == null)
            {
                return xml;
            }
            return Regex.Replace(xml, "<IQ_User_Password>.*?</IQ_User_Password>", "<IQ_User_Password>***</IQ_User_Password>", RegexOptions.Singleline);
        }

        /// <summary>
        /// Copies the DLL's result into a managed string, then frees the native buffer, so each
        /// result pointer must pass through here exactly once and not be used afterwards.
        /// </summary>
        private static string ConvertAPIResponse(IntPtr result, int resultLength)
        {
            // PtrToStringAnsi reads up to the first zero byte, and Substring then trims the text
            // to resultLength. A resultLength longer than the text read throws
            // ArgumentOutOfRangeException, and a zero pointer gives null, so Substring throws
            // NullReferenceException.
            string resultString = Marshal.PtrToStringAnsi(result).Substring(0, resultLength);
            IQ_API_Free_PChar(result);
            return resultString;
        }
    }
}
