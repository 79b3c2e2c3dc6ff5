/*
 * Moves data between the Palladium API and spreadsheet files in a configured dropbox folder,
 * driven by a schedule. Exports request XML from the API and, for nested data, flatten one child
 * list into one row per child with ElementTransform. Export then writes an .xlsx file using a
 * per-entity mapping file and the user list read from Users.txt. Imports read files that match a
 * pattern for the document type, submit them, and move each Excel sheet into a success or failure
 * folder. Operations names five schedule keys; Schedule computes when each key next runs, and
 * DoAction calls the matching method inside DoSafeAction, which logs failures instead of
 * rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml.Linq;
using System.IO;
using LorraRex.Core.Schedule;
using LorraRex.Core.Logging;
using LorraRex.Core.Operations;
using LorraRex.Core.Support.Extensions;

using LorraRex.Reptile.Integration.IQRetail.Schedule;
using LorraRex.Reptile.Integration.IQRetail.ExportTargets.Excel;
using LorraRex.Core.OpenXML.BasicTable;
using PalladiumSoftware.Integration;

namespace LorraRex.Reptile.Integration.IQRetail.Services.Palladium
{
	[ScheduledAction]
	class PalladiumScheduledAction : IScheduledAction
	{
		/// <summary>
		/// Tag attached to every log entry written by DoSafeAction and by the schedule logger.
		/// </summary>
		private const string LogTag = "Honeybee Palladium integrator";

		#region Service Method

		//Debtors
		public void ExportPalladiumDebtors(DateTime exportTime)
		{
			// Each shipping location of a customer becomes its own customer row, holding the
			// customer's other fields plus fields prefixed with shippingLocations_. Customers
			// without that section pass through unchanged.
			Export(ElementTransform(PalladAPI.RequestDebtor(), pallRootAttribute: "customerEnquiries", pallBaseAttribute: "customer", pallFirstLevelAttribute: "shippingLocations"), pallMainAttribute: "customerEnquiries", pallRootAttribute: "customer", mappingFileName: "Customers", exportFileName: "Customers", exportTime: exportTime);
		}

		//Stock
		public void ExportPalladiumStock(DateTime exportTime)
		{
            Export(PalladAPI.RequestStock(), pallMainAttribute: "inventoryItemsEnquiries", pallRootAttribute: "inventoryItem", mappingFileName: "Products", exportFileName: "Products", exportTime: exportTime);
		}

		//Stock Levels
		public void ExportPalladiumStockLevels(DateTime exportTime)
		{
            // Both branches export the same stock data; only the mapping file, and so the column
            // layout, differs.
            if (ServiceConfiguration.PopulateAllWarehouses)
            {
                Export(PalladAPI.RequestStock(), pallMainAttribute: "inventoryItemsEnquiries", pallRootAttribute: "inventoryItem", mappingFileName: "StockLevelsAllWarehouses", exportFileName: "StockLevels", exportTime: exportTime);
            }
            else
            {
                Export(PalladAPI.RequestStock(), pallMainAttribute: "inventoryItemsEnquiries", pallRootAttribute: "inventoryItem", mappingFileName: "StockLevelsNullWarehouse", exportFileName: "StockLevels", exportTime: exportTime);
            }
		}

		//Sales Reps
		public void ExportPalladiumSalesReps(DateTime exportTime)
		{
			Export(PalladAPI.RequestSalesReps(), pallMainAttribute: "salesRepEnquiries", pallRootAttribute: "salesRep", mappingFileName: "SalesReps", exportFileName: "SalesReps", exportTime: exportTime);
		}

		//Sales Orders
		public void ExportPalladiumSalesOrders(DateTime exportTime)
		{
			// The window runs from PalladiumSalesOrderDays before now up to now; for example, 30
			// gives the last 30 days.
			DateTime DefaultListFilterStartDate = DateTime.Now.AddDays(-ServiceConfiguration.PalladiumSalesOrderDays);

			Trace.WriteLine("\n======================XML FROM API FOR SALES ORDERS =========================\n" + PalladAPI.RequestSalesOrders(DefaultListFilterStartDate, DateTime.Now).ToString());

			// Each order line becomes its own document row, carrying the header fields plus the
			// line fields prefixed with lines_.
			Export(ElementTransform(PalladAPI.RequestSalesOrders(DefaultListFilterStartDate, DateTime.Now), "documentEnquiries", pallBaseAttribute: "document", pallFirstLevelAttribute: "lines"),
                       pallMainAttribute: "documentEnquiries",
                       pallRootAttribute: "document",
                       mappingFileName: "Orders",
                       exportFileName: "Orders",
                       exportTime: exportTime);
		}

		//Sales Invoices
		public void ExportPalladiumSalesInvoices(DateTime exportTime)
		{
			DateTime DefaultListFilterStartDate = DateTime.Now.AddDays(-ServiceConfiguration.PalladiumSalesOrderDays);

			Trace.WriteLine("\n======================XML FROM API FOR SALES INVOICES=========================\n" + PalladAPI.RequestSalesInvoices(DefaultListFilterStartDate, DateTime.Now).ToString());

			Export(ElementTransform(PalladAPI.RequestSalesInvoices(DefaultListFilterStartDate, DateTime.Now), "documentEnquiries", pallBaseAttribute: "document", pallFirstLevelAttribute: "lines"),
                   pallMainAttribute: "documentEnquiries",
                   pallRootAttribute: "document",
                   mappingFileName: "Invoices",
                   exportFileName: "Invoices",
                   exportTime: exportTime);
		}

		/// <summary>
		/// Reads each matching file as plain text and hands it to the Documents processor for the
		/// type. The result is only traced, and the files stay in the folder, so a later run reads
		/// them again.
		/// </summary>
		public void ImportPalladSalesDocumentsViaTextFile(DateTime importTime, string documentType)
		{
			string filePattern = null;
			String importsFolder = DropboxPath.ImportsRoot.FolderPath;

			// The type is compared in lower case. Any other value leaves filePattern null, and
			// Directory.GetFiles then throws ArgumentNullException before any file is read.
			switch (documentType.ToLower())
			{
				case "invoice":
					filePattern = "Exported order*";
					break;
				case "order":
					filePattern = "Exported order*";
					break;
				case "quote":
					filePattern = "Exported quote*";
					break;
				case "freehandquote":
					filePattern = "Exported quote*";
					break;
				case "creditnote":
					filePattern = "Exported credit*";
					break;
			} 

			foreach (string file in Directory.GetFiles(importsFolder, filePattern, System.IO.SearchOption.TopDirectoryOnly))
			{
				//Get txt to import
				var pallDocument = File.ReadAllText(file);

				string result = null;
				var salesdocuments = new Documents();

				switch (documentType.ToLower())
				{
					case "invoice":
						result =  salesdocuments.ProcessSalesInvoices(ServiceConfiguration.CompanyNumber, pallDocument);
						break;
					case "order":
						result = salesdocuments.ProcessSalesOrders(ServiceConfiguration.CompanyNumber, pallDocument);
						break;
					case "quote":
						result = salesdocuments.ProcessSalesQuotes(ServiceConfiguration.CompanyNumber, pallDocument);
						break;
					case "freehandquote":
						result = salesdocuments.ProcessSalesFHQuotes(ServiceConfiguration.CompanyNumber, pallDocument);
						break;
					case "creditnote":
						result = salesdocuments.ProcessCreditNotes(ServiceConfiguration.CompanyNumber, pallDocument);
						break;
				}

				Trace.WriteLine(result);
			}
		}

		/// <summary>
		/// Submits each matching Excel sheet for the given document type, then moves the sheet into
		/// a Successful* or Failed* subfolder with a text file holding the response or the error.
		/// </summary>
		public void ImportPalladiumSalesDocuments(DateTime importTime, string documentType)
		{
			string filePattern = null;
			String importsFolder = DropboxPath.ImportsRoot.FolderPath;

			switch (documentType.ToLower())
			{
				case "invoice":
					filePattern = "Exported order*";
					break;
				case "order":
					filePattern = "Exported order*";
					break;
				case "quote":
					filePattern = "Exported quote*";
					break;
				case "freehandquote":
					filePattern = "Exported quote*";
					break;
				case "creditnote":
					filePattern = "Exported credit*";
					break;
			} 

			// Only the top folder is searched, so sheets already moved into the Successful* and
			// Failed* subfolders are not picked up again.
			foreach (string file in Directory.GetFiles(importsFolder, filePattern, System.IO.SearchOption.TopDirectoryOnly))
			{
				bool succeeded = true;
				String errorMessage = null;

				System.IO.FileInfo currentFile = new System.IO.FileInfo(file);

				//Get Excel to import
				string responseMessage = "";
				// Opening the file and creating the reader happen outside the try. A file that
				// cannot be opened or read therefore throws out of the loop, stays in place, and
				// the remaining files are skipped until the next run.
				using (System.IO.FileStream fileStream = File.OpenRead(currentFile.FullName))
				{
					using (ExcelBasicTableReader reader = new ExcelBasicTableReader(fileStream))
					{
						// The first row gives the column names that are submitted together with
						// the row values.
						reader.FirstRowContainsHeader = true;

						try
						{
							responseMessage = PalladAPI.SubmitSalesDocument(reader.Columns, reader.RowValues, documentType);

                            // The import counts as failed when the response lacks an empty
                            // errorMessage element or is exactly the customer-not-found text.
                            if( !responseMessage.Contains("<errorMessage></errorMessage>") || responseMessage == "Customer not found on Palladium!")
							{
								//An Error occurred
								succeeded = false;

								Trace.WriteLine("An error was thrown.");
								errorMessage = responseMessage;
								Trace.WriteLine(errorMessage);
							}
						}
						catch(Exception e)
						{
                            // A thrown exception counts as a failure, and its full text is what
                            // ends up in the Error.txt file.
                            succeeded = false;

							Trace.WriteLine("An exception was thrown.");
							errorMessage = e.ToString();
							Trace.WriteLine(e.ToString());
						}
					}

				}

                //Move Excel sheet
				if (!succeeded)
				{
					// Files are moved only after the using blocks have closed the stream. Moving a
					// file out of the imports folder keeps later runs from submitting it again.
					string failedImportsFolder = null;

					switch (documentType.ToLower())
					{
						case "invoice":
							failedImportsFolder = Path.Combine(importsFolder, "FailedOrderImports");
							break;
						case "order":
							failedImportsFolder = Path.Combine(importsFolder, "FailedOrderImports");
							break;
						case "quote":
							failedImportsFolder = Path.Combine(importsFolder, "FailedQuoteImports");
							break;
						case "freehandquote":
							failedImportsFolder = Path.Combine(importsFolder, "FailedQuoteImports");
							break;
						case "creditnote":
							failedImportsFolder = Path.Combine(importsFolder, "FailedCreditNoteImports");
							break;
					} 

					if(!Directory.Exists(failedImportsFolder))
					{
						Directory.CreateDirectory(failedImportsFolder);
					}

					// File.Move does not overwrite, so an earlier failure with the same name is
					// deleted first, together with its error file. For example, "Exported order
					// 5.xlsx" gets "Exported order 5.xlsxError.txt" beside it.
					if(!File.Exists(Path.Combine(failedImportsFolder, currentFile.Name)))
					{
						File.Move(currentFile.FullName, Path.Combine(failedImportsFolder, currentFile.Name));
						File.WriteAllText(Path.Combine(failedImportsFolder, currentFile.Name + "Error.txt"), errorMessage.ToString());
					}
					else
					{
						File.Delete(Path.Combine(failedImportsFolder, currentFile.Name));
						File.Delete(Path.Combine(failedImportsFolder, currentFile.Name + "Error.txt"));
						File.Move(currentFile.FullName, Path.Combine(failedImportsFolder, currentFile.Name));
						File.WriteAllText(Path.Combine(failedImportsFolder, currentFile.Name + "Error.txt"), errorMessage.ToString());
					}
				}
				else
				{
					string sucessfulImportFolder = null;

					switch (documentType.ToLower())
					{
						case "invoice":
							sucessfulImportFolder = Path.Combine(importsFolder, "SuccessfulOrderImports");
							break;
						case "order":
							sucessfulImportFolder = Path.Combine(importsFolder, "SuccessfulOrderImports");
							break;
						case "quote":
							sucessfulImportFolder = Path.Combine(importsFolder, "SuccessfulQuoteImports");
							break;
						case "freehandquote":
							sucessfulImportFolder = Path.Combine(importsFolder, "SuccessfulQuoteImports");
							break;
						case "creditnote":
							sucessfulImportFolder = Path.Combine(importsFolder, "SuccessfulCreditNoteImports");
							break;
					} 

					if(!Directory.Exists(sucessfulImportFolder))
					{
						Directory.CreateDirectory(sucessfulImportFolder);
					}

					// Same replacement rule as for failures; the Success.txt file holds the raw
					// API response.
					string path = Path.Combine(sucessfulImportFolder, currentFile.Name );
					if(!File.Exists(path))
					{
						File.Move(currentFile.FullName, Path.Combine(sucessfulImportFolder, currentFile.Name));
						File.WriteAllText(Path.Combine(sucessfulImportFolder, currentFile.Name + "Success.txt"), responseMessage.ToString());
					}
					else
					{
						File.Delete(path);
						File.Move(currentFile.FullName, Path.Combine(sucessfulImportFolder, currentFile.Name));
						File.Delete(Path.Combine(sucessfulImportFolder, currentFile.Name + "Success.txt"));
						File.WriteAllText(Path.Combine(sucessfulImportFolder, currentFile.Name + "Success.txt"), responseMessage.ToString());
					}
				}
			}
		}

		#endregion

		#region Schedule Definition

		/// <summary>
		/// Built once per instance on first access. Each entry is a distinct ScheduleKey, and keys
		/// compare by reference, so DoAction and GetDescription recognise only these instances. The
		/// "orders" key runs an Excel import, not an export.
		/// </summary>
		public Dictionary<string, IScheduleKey> Operations
		{
			get
			{
				if (_Operations == null)
				{
					_Operations = new Dictionary<string, IScheduleKey>();
					_Operations.Add("exports", new PalladiumScheduledAction.ScheduleKey());
					_Operations.Add("customers", new PalladiumScheduledAction.ScheduleKey());
					_Operations.Add("products", new PalladiumScheduledAction.ScheduleKey());
					_Operations.Add("stocklevels", new PalladiumScheduledAction.ScheduleKey());
					_Operations.Add("orders", new PalladiumScheduledAction.ScheduleKey());
				}
				return _Operations;
			}
		}
		private Dictionary<string, IScheduleKey> _Operations;

		private static IScheduleLogger scheduleLogger = new ScopelessScheduleLogger(LogTag);

        /// <summary>
        /// Gives one Schedule per operation; each Schedule looks up its operation name from the
        /// key.
        /// </summary>
        public ICollection<ISchedule> GetSchedules()
        {
            return Operations.Select(op => new Schedule(op.Value, this)).ToArray();
        }

		/// <summary>
		/// Runs in order inside one DoSafeAction call, so an exception in debtors skips both stock
		/// exports.
		/// </summary>
		public void ExportPalladium(DateTime exportTime)
		{
			ExportPalladiumDebtors(exportTime);
			ExportPalladiumStock(exportTime);
			ExportPalladiumStockLevels(exportTime);
		}

		public ScheduleActionResult DoAction(IScheduleKey key, DateTime actionTime)
		{
			// Each test is independent. The five keys are distinct instances, so at most one
			// matches, and an unknown key runs nothing.
			if (key == Operations["exports"])
			{
				DoSafeAction(() =>
				{
					this.ExportPalladium(actionTime);
				});
			}

			if (key == Operations["customers"])
			{
				DoSafeAction(() =>
				{
					this.ExportPalladiumDebtors(actionTime);
				});
			}

			if (key == Operations["products"])
			{
				DoSafeAction(() =>
				{
					this.ExportPalladiumStock(actionTime);
				});
			}

			if (key == Operations["stocklevels"])
			{
				DoSafeAction(() =>
				{
					this.ExportPalladiumStockLevels(actionTime);
				});
			}

			if (key == Operations["orders"])
			{
				DoSafeAction(() =>
				{
					this.ImportPalladiumSalesDocuments(actionTime, "order");
				});
			}

			// Reschedule is returned even when the action failed, because DoSafeAction logs failures
			// and does not rethrow them.
			return ScheduleActionResult.Reschedule;
		}

		/// <summary>
		/// Only keys taken from this instance's Operations are accepted; any other instance, even
		/// an equal-looking one, throws.
		/// </summary>
		public IScheduleDescription GetDescription(IScheduleKey key)
		{
			if (!Operations.Any(op => op.Value == key))
			{
				throw new ArgumentException("Invalid key instance");
			}
			return new BasicScheduleDescription(key);
		}

		/// <summary>
		/// The specific catches must come before the general Exception catch, or they would never
		/// be reached. Every exception is logged and swallowed.
		/// </summary>
		private static void DoSafeAction(Action action)
		{
			try
			{
				action.Invoke();
			}
			catch (PalladAPIException pallEx)
			{
				ScopelessLogger.Log.Error(LogTag, pallEx.ToString());
			}
			catch (DllNotFoundException)
			{
				//This is the most likely error that will occur because the x64/x95 Pallium dll's will not be found. 
				//Should this happen we shouldn't stop the Honeybee service so we catch the exception and move on.
				ScopelessLogger.Log.Error(LogTag, "PalladIntegration.dll not found.");
			}
			catch (Exception e)
			{
				ScopelessLogger.Log.Error(LogTag, e.FormatForLog());
			}
		}
		#endregion

		#region Helper Methods

		//In order to make one call for getting debtors, sales orders etc. We are using a XDocument.
		PalladAPI palladapi;
		/// <summary>
		/// Creates one PalladAPI on first use and reuses it for every later request from this
		/// instance.
		/// </summary>
		private PalladAPI PalladAPI
		{
			get
			{
				return palladapi ?? (palladapi = new PalladAPI());
			}
		}

		/// <summary>
		/// Flattens one level of nesting. Each outer entity that holds a pallFirstLevelAttribute
		/// child becomes one new pallBaseAttribute element per child of that section, with the
		/// entity's other fields plus that child's fields renamed with a prefix. Example: a
		/// document with number and date and a lines section of two line elements, each with code
		/// and qty, becomes two document elements, each with number, date, lines_code and
		/// lines_qty.
		/// </summary>
		private XDocument ElementTransform(XDocument entities, string pallRootAttribute, string pallBaseAttribute, string pallFirstLevelAttribute)
		{
			//First element <customerEnquiries/>
			XElement rootElements = entities.Element(pallRootAttribute);

			//Create and XDoc
			XDocument currentEntities = new XDocument(new XElement(pallRootAttribute));

			IEnumerable<XElement> outterRootElements = rootElements.Elements();

			foreach (XElement outterElement in outterRootElements)
			{
				// The test is on the serialized markup, so "lines>" matches an opening or closing
				// tag. An empty section serializes as "<lines />", fails the test, and the else
				// branch copies its entity whole.
				if (outterElement.ToString().Contains(pallFirstLevelAttribute + ">"))
				{
					XElement currentFirstLevel = outterElement.Element(pallFirstLevelAttribute);

					IEnumerable<XElement> firstLevelElements = currentFirstLevel.Elements();
					foreach (XElement element in firstLevelElements)
					{
						XElement curentExportEntity = new XElement(pallBaseAttribute);

						//Create Current Entity
						IEnumerable<XElement> outterElements = outterElement.Elements();
						foreach (XElement baseElement in outterElements)
						{
							// This is also a substring test on the markup. Besides the section
							// itself, it leaves out of every row any sibling whose name or text
							// contains the attribute name.
							if (!baseElement.ToString().Contains(pallFirstLevelAttribute))
							{
								// baseElement still belongs to the source document, so Add
								// attaches a copy. That is what lets the same header fields go
								// into every row built from this entity.
								curentExportEntity.Add(baseElement);
							}
						}
							
						IEnumerable<XElement> currentBaseElements = element.Elements();
						foreach (XElement currentBaseElement in currentBaseElements)
						{
							// The rename changes the source element itself before Add copies it.
							// Each child is visited only once, so each name gets the prefix only
							// once.
							currentBaseElement.Name = pallFirstLevelAttribute + "_" + currentBaseElement.Name;
							curentExportEntity.Add(currentBaseElement);
						}

						//Add current entity to the list
						currentEntities.Element(pallRootAttribute).Add(curentExportEntity);
					}
				}
				else
				{
					// An entity without the section is added as it is (as a copy), keeping its
					// original name.
					currentEntities.Element(pallRootAttribute).Add(outterElement);
				}
			}
				
			//Return the list so there are no dependancies on what called it ie. the entity itself
			return currentEntities;
		}

		/// <summary>
		/// Selects the entities under the main element and writes them to
		/// &lt;exportFileName&gt;.xlsx in ExportsRoot through ExcelFileWriter. The writer also
		/// receives the user map, the mapping name and the path
		/// .\Config\&lt;mappingFileName&gt;.txt.
		/// </summary>
		private static void Export(XDocument pallEntities, string pallMainAttribute, string pallRootAttribute, string mappingFileName, string exportFileName, DateTime exportTime)
		{
			Trace.Write("Received Data. Converting to Excel");
			Trace.WriteLine(pallEntities);

			// Only direct children of the main element named pallRootAttribute are exported. If
			// the main element is missing, Element returns null and this line throws
			// NullReferenceException.
			IEnumerable<XElement> currentEntities = pallEntities.Element(pallMainAttribute).Elements(pallRootAttribute);
			Trace.Write(currentEntities.ToString());

			//Create Excel
			string exportexcelfile = exportFileName + ".xlsx";
			// File.Create replaces any earlier export with the same name, so each run leaves only
			// the latest file.
			using (var output = File.Create(DropboxPath.ExportsRoot.GetFilePath(exportexcelfile)))
            {
                var excelFileWriter = new ExcelFileWriter();
				excelFileWriter.Export(
                    output,
                    currentEntities,
					HoneybeeUsers,
                    mappingFileName,
                    GetConfigurationFilePath(mappingFileName));
			}
		}

		/// <summary>
		/// The path is relative to the process working directory, not to the assembly location.
		/// </summary>
		private static string GetConfigurationFilePath(string itemName)
		{
			return ".\\Config\\" + itemName + ".txt";
		}

		/// <summary>
		/// Users.txt is read again on every access, so each Export call reads the file anew.
		/// </summary>
		private static IDictionary<int, String> HoneybeeUsers
		{
			get
			{
					var honeybeeUsers = new Dictionary<int, String>();

					//The text file contains users on separate lines with the format:
					// id-tab-username

					using (var userFile = File.OpenText(".\\Config\\Users.txt"))
                    {
						while (!userFile.EndOfStream)
						{
							var userLine = userFile.ReadLine();
							int id;
							var idEnd = userLine.IndexOf('\t');
							// Example: "12\tadmin" maps 12 to "admin". A line is skipped if it has
							// no tab, if the tab is its last character (an empty name), or if the
							// text before the tab is not an integer, which includes a leading tab.
							if (idEnd != -1 && idEnd != userLine.Length - 1 && int.TryParse(userLine.Substring(0, idEnd), out id))
							{
								// Dictionary.Add throws ArgumentException on a repeated id, and
								// that exception aborts the whole export.
								honeybeeUsers.Add(id, userLine.Substring(idEnd + 1));
							}
						}
					}
					return honeybeeUsers;
			}
		}

		/// <summary>
		/// Equality is by reference, so two keys are equal only when they are the same instance.
		/// The token is the same for every key.
		/// </summary>
		[Serializable]
		private class ScheduleKey : BasicScheduleKey, IOperationContextTokenProvider
		{

			public String Token { get { return "no context"; } }

			public ScheduleKey() : base(typeof(PalladiumScheduledAction), null)
			{
			}

			public override bool Equals(IScheduleKey other)
			{
				return this == other;
			}

			public override bool Equals(object obj)
			{
				return this == obj;
			}
		}

		public class Schedule :
			ERPSchedule
		{

			public Schedule(IScheduleKey scheduleKey, PalladiumScheduledAction action) :
				base("Palladium", scheduleKey, action, scheduleLogger)
			{

				// Single throws unless the key appears exactly once among this action's
				// Operations, so a Schedule can only be built from one of those keys.
				Operation = action.Operations.Single(x => x.Value == scheduleKey).Key;
			}

			protected string Operation
			{
				get;
				private set;
			}

			/// <summary>
			/// Takes the configured times whose filter matches this operation and returns the
			/// earliest next occurrence among them. If none match, the DefaultIfEmpty entry, whose
			/// Time is TimeSpan.MaxValue, yields DateTime.MaxValue.
			/// </summary>
			protected override DateTime GetNextActionTimeInternal(DateTime now)
			{
                return ServiceConfiguration.ScheduledTimes
                    .Where(st => st.MatchesFilter(Operation))
                    .DefaultIfEmpty(new ScheduledEventTime(TimeSpan.MaxValue, "*"))
                    .Min(o =>
                        {
                            DateTime nextTime = DateTime.MaxValue;

					        // Find next run time.
                            if( o.Time != TimeSpan.MaxValue )
					        {
						        nextTime = now.Date.Add(o.Time);
						        // Example: at 14:30 with times 06:00 and 18:00, the candidates are
						        // tomorrow 06:00 and today 18:00, and Min picks today 18:00. A
						        // time exactly equal to now also moves to tomorrow.
						        if( nextTime <= now ) { nextTime = nextTime.AddDays(1); }
					        }
					        else
					        {
						        Trace.WriteLine(nextTime.ToString());
						        return nextTime;
					        }

					        Trace.WriteLine(nextTime.ToString());
					        Trace.Flush();

					        return nextTime;
                        });
			}
		}

		/// <summary>
		/// Resolves subfolders of ServiceConfiguration.DropboxFolder; the folder is combined once,
		/// when each static path is created.
		/// </summary>
		private class DropboxPath
		{
			public string FolderPath { get; private set; }
			public DropboxPath(string subFolderPath )
			{
				FolderPath = Path.Combine(ServiceConfiguration.DropboxFolder, subFolderPath);
			}

			public string GetFilePath(string fileName)
			{
				return Path.Combine(FolderPath, fileName);
			}

			/// <summary>
			/// ExportsRoot points at the Imports subfolder and ImportsRoot at the Exports
			/// subfolder, so exported sheets are written under Imports and files to import are read
			/// from Exports.
			/// </summary>
			public static readonly DropboxPath ExportsRoot = new DropboxPath("Imports");
			public static readonly DropboxPath ImportsRoot = new DropboxPath("Exports");
		}
		#endregion
	}
}
