using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;
using ConfigurationManager = System.Configuration.ConfigurationManager;

namespace MimeRa
{
	/// <summary>
	/// Represents a product catalog populated by the Softpaqs Download Manager (SDM).
	/// </summary>
	internal class ProductCatalog
	{
		private const string MODEL_CATALOG_FILENAME = "modelcatalog.xml";

		/// <summary>
		/// Indicates if the product catalog object was successfully initialized.
		/// </summary>
		private bool initialized = false;

		// catalog file locations
		private string productCatalogLocation = "C:\\ProgramData\\HP\\HP SoftPaq Download Manager\\ProductCatalog";
		private string modelCatalogFilename = String.Empty;
		private string productCatalogFilename = String.Empty;

		// hash of language substitutions
		private Dictionary<string, string> languageSubstitutions = new Dictionary<string, string>();

		private Dictionary<string, string> osNames = new Dictionary<string, string>();

		// product attributes
		private string productId = String.Empty;

		// os attributes
		private string osId = String.Empty;

		private string ssmName = String.Empty;

		// language attributes
		private string languageId = String.Empty;

		// list of softpaqs specifically for the model we are looking for
		private List<string> productModelSoftPaqs = new List<string>();

		/// <summary>
		/// Creates a new ProductCatalog.
		/// </summary>
		public ProductCatalog()
		{
			//
			// validate product catalog location
			//

			// override default productCatalogLocation with value appsettings
			if (ConfigurationManager.AppSettings["ProductCatalogLocation"] != null)
			{
				productCatalogLocation = ConfigurationManager.AppSettings["ProductCatalogLocation"];
			}

			// validate that we can find the product catalog directory
			if (!Directory.Exists(productCatalogLocation))
			{
				throw new DirectoryNotFoundException(String.Format("The product catalog location \"{0}\" was not found.", productCatalogLocation));
			}

			// validate that we can find the model catalog
			this.modelCatalogFilename = Path.Combine(productCatalogLocation, MODEL_CATALOG_FILENAME);
			if (!File.Exists(modelCatalogFilename))
			{
				throw new FileNotFoundException(String.Format("The model catalog \"{0}\" was not found.", this.modelCatalogFilename));
			}

			//
			// process languauge substitutions
			//
			///////////////////////////////////////////////////

			string substitutions = "1033|English U.S.,0009|English - International";

			if (ConfigurationManager.AppSettings["LanguageSubstitutions"] != null)
			{
				substitutions = ConfigurationManager.AppSettings["LanguageSubstitutions"];
			}

			// split the list up into the two subsitution lists
			string[] list1s = substitutions.Split(';');
			// Groups are separated by ';' and each must be "key,value". Only the part before the
			// first '|' is used, so the default maps 1033 to 0009 and the text labels are ignored.
			foreach (string list1 in list1s)
			{
				// split the list up into the language 
				string[] list2s = list1.Split(',');
				if (list2s.Length == 2)
				{
					string[] keys = list2s[0].Split('|');
					string[] values = list2s[1].Split('|');

					// Add throws on a repeated key, so a configured list with duplicates makes the
					// constructor fail.
					this.languageSubstitutions.Add(keys[0], values[0]);
				}
			}
		}

		/// <summary>
		/// Reads the product catalog folder and returns a list of the product ids.
		/// </summary>
		/// <returns></returns>
		public List<string> GetProductsIds()
		{
			List<string> products = new List<string>();

			try
			{
				string[] files = Directory.GetFiles(productCatalogLocation, "*.xml");

				foreach (string file in files)
				{
					// The model catalog sits in the same folder, so it is excluded; every other
					// .xml file name is treated as a product id.
					if (!Path.GetFileName(file).Equals(MODEL_CATALOG_FILENAME, StringComparison.InvariantCultureIgnoreCase))
					{
						try
						{
							products.Add(Path.GetFileNameWithoutExtension(file));
						}
						catch (Exception)
						{
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return products;
		}


		/// <summary>
		/// Initializes the ProductCatalog
		/// </summary>
		/// <param name="productName">example: 6301 or 6301LA</param>
		/// <param name="osName">example: Windows 7</param>
		/// <param name="osArchitecture">example: 64-bit OR empty string</param>
		/// <param name="osLanguageId">example: 1033 (English U.S.)</param>
		public void Initialize(string productName, string osName, string osArchitecture, string osLanguageId)
		{
			FileStream fsmodelcatalog = null;
			FileStream fsproductcatalog = null;

			try
			{
				//
				// open model catalog being careful not to find the name in the prologue
				//
				///////////////////////////////////////////////////

				fsmodelcatalog = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

				// The three catalog lookups each share one stream and must rewind it between
				// calls, because each creates a fresh XmlReader that starts at the current
				// position.
				if (!GetCatalogProductId(productName, fsmodelcatalog, out this.productId))
				{
					this.initialized = false;
					return;
				}

				// reset stream
				fsmodelcatalog.Seek(0, SeekOrigin.Begin);

				// The OS lookup returns an empty id when nothing matches.
				GetCatalogOSId(osName, osArchitecture, fsmodelcatalog, out this.osId, out this.ssmName);

				// apply language substitutions (example: 0009 (English International) to 1033 (English U.S.))
				if (this.languageSubstitutions.ContainsKey(osLanguageId))
				{
					// Substitution happens before the language lookup, so configured keys must be
					// the caller's raw LCIDs and values must be LCIDs found in the catalog.
					osLanguageId = this.languageSubstitutions[osLanguageId];
				}

				// reset stream
				fsmodelcatalog.Seek(0, SeekOrigin.Begin);

				GetCatalogLanguageId(osLanguageId, fsmodelcatalog, out this.languageId);


				//
				// open the the product catalog and pull down the softpaqs available for this model
				//
				///////////////////////////////////////////////////

				this.productCatalogFilename = Path.Combine(this.productCatalogLocation, this.productId + ".xml");
				// If the product was not found, Initialize has already returned. Opening a
				// missing file throws here, which leaves the object uninitialized.
				fsproductcatalog = new FileStream(this.productCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

				GetModelSoftPaqs(this.productId, this.osId, this.languageId, fsproductcatalog, out this.productModelSoftPaqs);

				this.initialized = true;
			}
			catch (Exception)
			{
				// Every failure is swallowed here; callers only see it as the later Get methods
				// returning false.
				this.initialized = false;
			}
			finally
			{
				if (fsmodelcatalog != null)
				{
					fsmodelcatalog.Close();
				}
				if (fsproductcatalog != null)
				{
					fsproductcatalog.Close();
				}
			}
		}

		/// <summary>
		/// Fetches the product id associated with the product name.
		/// </summary>
		/// <param name="productName"></param>
		/// <returns></returns>
		public string GetProductId(string productName)
		{
			string productId = String.Empty;
			FileStream fsmodelcatalog = null;

			try
			{
				//
				// open model catalog being careful not to find the name in the prologue
				//
				///////////////////////////////////////////////////
				fsmodelcatalog = new FileStream(Path.Combine(productCatalogLocation, MODEL_CATALOG_FILENAME), FileMode.Open, FileAccess.Read, FileShare.Read);
				XmlReader modelCatalogReader = XmlReader.Create(fsmodelcatalog);
				while (modelCatalogReader.Read())
				{
					if (modelCatalogReader.NodeType == XmlNodeType.Element && modelCatalogReader.Name == "ProductModel")
					{
						productId = modelCatalogReader.GetAttribute("Id");

						while (modelCatalogReader.Read())
						{
							if (modelCatalogReader.NodeType == XmlNodeType.Element && modelCatalogReader.Name == "Name")
							{
								string modelName = modelCatalogReader.ReadInnerXml();
								if (modelName != null)
								{
									// A case-insensitive prefix match; the first model whose Name
									// starts with the given text wins.
									if (modelName.StartsWith(productName, StringComparison.InvariantCultureIgnoreCase))
									{
										return productId;
									}
								}
							}

							if (modelCatalogReader.NodeType == XmlNodeType.EndElement && modelCatalogReader.Name == "ProductModel")
							{
								break;
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (fsmodelcatalog != null)
				{
					fsmodelcatalog.Close();
				}
			}

			// Also returned on any read or parse error, so empty means either no match or failure.
			return String.Empty;
		}

		/// <summary>
		/// Gets the latest softpaq information for a given productId.
		/// </summary>
		/// <param name="productId"></param>
		/// <returns></returns>
		public Dictionary<string, List<ProductModelSoftpaq>> GetLatestSoftpaqs(string productId)
		{
			Dictionary<string, List<ProductModelSoftpaq>> results = new Dictionary<string, List<ProductModelSoftpaq>>();
			FileStream modelCatalogStream = null;

			try
			{
				modelCatalogStream = new FileStream(Path.Combine(productCatalogLocation, String.Format("{0}.xml", productId)), FileMode.Open, FileAccess.Read, FileShare.Read);

				List<string> osList = new List<string>();
				if (GetModelOS(productId, modelCatalogStream, out osList))
				{
					foreach (string osId in osList)
					{
						modelCatalogStream.Seek(0, SeekOrigin.Begin);
						// Language id "13" is passed as is rather than the configured language.
						// The shared stream is rewound before each OS pass.
						List<ProductModelSoftpaq> softpaqs = this.GetLatestSoftpaqs(productId, osId, "13", modelCatalogStream);
						// Only operating systems with at least one BIOS package are listed, and
						// the first entry for a repeated OS id is kept.
						if (softpaqs.Count > 0 && !results.ContainsKey(osId))
						{
							results.Add(osId, softpaqs);
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (modelCatalogStream != null)
				{
					modelCatalogStream.Close();
				}
			}

			return results;
		}

		/// <summary>
		/// Gets the latest driver version for the specified powered hal driver image
		/// </summary>
		/// <param name="driverFilename"></param>
		/// <param name="driverHardwareId"></param>
		/// <param name="driverSoftPaq"></param>
		/// <returns></returns>
		public bool GetLatestDriverVersion(string driverFilename, string driverHardwareId, out SoftPaq driverSoftPaq)
		{
			driverSoftPaq = null;
			if (!this.initialized)
			{
				return false;
			}

			FileStream fsmodelcatalog = null;

			try
			{
				fsmodelcatalog = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);


				//
				//  Find the Softpaqs with the specified hardware id
				//
				///////////////////////////////////////////////////

				List<string> driverSoftPaqs = new List<string>();

				fsmodelcatalog.Seek(0, SeekOrigin.Begin);
				GetDriverSoftPaqs(driverHardwareId, fsmodelcatalog, driverSoftPaqs);

				// also check the revision independent hardwareid by stripping off the last characters of the hardwareId
				if (driverHardwareId.Contains("&REV"))
				{
					// For example "PCI\VEN_8086&DEV_1234&REV_04" becomes "PCI\VEN_8086&DEV_1234".
					string driverHardwareId2 = driverHardwareId.Substring(0, driverHardwareId.IndexOf("&REV"));
					fsmodelcatalog.Seek(0, SeekOrigin.Begin);
					GetDriverSoftPaqs(driverHardwareId2, fsmodelcatalog, driverSoftPaqs);
				}


				//
				// find the softpaq with the specified hardware id and os id that has the highest version number
				//
				///////////////////////////////////////////////////

				string latestSoftPaq = String.Empty;

				foreach (string modelSp in this.productModelSoftPaqs)
				{
					// Keeps only ids in both the model's package list and the hardware-id list,
					// then picks the numerically largest. If none match, the method returns false.
					if (driverSoftPaqs.Contains(modelSp) && CompareSoftpaq(modelSp, latestSoftPaq) == 1)
					{
						latestSoftPaq = modelSp;
					}
				}

				if (latestSoftPaq.Equals(String.Empty))
				{
					return false;
				}

				// create the driver softpaq
				driverSoftPaq = new SoftPaq(latestSoftPaq);


				//
				// get softpaq info (urls, file version)
				//
				///////////////////////////////////////////////////

				fsmodelcatalog.Seek(0, SeekOrigin.Begin);
				string url = String.Empty;
				string cvaUrl = String.Empty;
				string releaseNotesUrl = String.Empty;
				GetSoftpaqURLs(latestSoftPaq, fsmodelcatalog, out url, out cvaUrl, out releaseNotesUrl);

				driverSoftPaq.URL = url;
				driverSoftPaq.CVAURL = cvaUrl;
				driverSoftPaq.ReleaseNotesURL = releaseNotesUrl;

				// get the 4-octet file version from the softpaq's cva file
				string version = null;
				// The CVA file is fetched over the network here. A failure only leaves FileVersion
				// empty, because GetSoftPaqFileVersion catches its own exceptions.
				GetSoftPaqFileVersion(cvaUrl, driverFilename, this.ssmName, out version);
				driverSoftPaq.FileVersion = version;


				//
				// obtain bios information for the model
				//
				///////////////////////////////////////////////////

				fsmodelcatalog.Seek(0, SeekOrigin.Begin);
				List<string> modelBIOSSoftPaqs = new List<string>();
				// The BIOS list built here is not used further in this method, but a parse failure
				// in it still makes the method return false.
				GetBIOSSoftPaqs(productModelSoftPaqs, fsmodelcatalog, out modelBIOSSoftPaqs);
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (fsmodelcatalog != null)
				{
					fsmodelcatalog.Close();
				}
			}

			return true;
		}

		/// <summary>
		/// Get the latest bios version for the model
		/// </summary>
		/// <param name="biosSoftPaq"></param>
		/// <returns></returns>
		public bool GetLatestBIOSVersion(out SoftPaq biosSoftPaq)
		{
			biosSoftPaq = null;
			if (!this.initialized)
			{
				return false;
			}

			FileStream modelCatalogStream = null;

			try
			{
				modelCatalogStream = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

				//
				// obtain bios information for the model
				//
				///////////////////////////////////////////////////

				List<string> modelBIOSSoftPaqs = new List<string>();
				GetBIOSSoftPaqs(this.productModelSoftPaqs, modelCatalogStream, out modelBIOSSoftPaqs);


				//
				// find the softpaq with the highest version number
				//
				///////////////////////////////////////////////////

				string latestSoftPaq = String.Empty;

				foreach (string modelBIOSSp in modelBIOSSoftPaqs)
				{
					// Picks the numerically largest BIOS package id. With no BIOS packages,
					// latestSoftPaq stays "" and the version and URL lookups find nothing.
					if (CompareSoftpaq(modelBIOSSp, latestSoftPaq) == 1)
					{
						latestSoftPaq = modelBIOSSp;
					}
				}

				// create the bios softpaq
				biosSoftPaq = new SoftPaq(latestSoftPaq);

				//
				// get bios softpaq info (version, ssm url)
				//
				///////////////////////////////////////////////////

				// version
				string version = null;
				modelCatalogStream.Seek(0, SeekOrigin.Begin);
				GetSoftpaqVersion(latestSoftPaq, modelCatalogStream, out version);
				biosSoftPaq.FileVersion = version;

				// ssm url
				string url = String.Empty;
				string cvaURL = String.Empty;
				string releaseNotesURL = String.Empty;
				modelCatalogStream.Seek(0, SeekOrigin.Begin);
				GetSoftpaqURLs(latestSoftPaq, modelCatalogStream, out url, out cvaURL, out releaseNotesURL);

				biosSoftPaq.URL = url;
				biosSoftPaq.CVAURL = cvaURL;
				biosSoftPaq.ReleaseNotesURL = releaseNotesURL;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if (modelCatalogStream != null)
				{
					modelCatalogStream.Close();
				}
			}

			return true;
		}

		private List<ProductModelSoftpaq> GetLatestSoftpaqs(string productId, string osId, string languageId, Stream xmlStream)
		{
			List<ProductModelSoftpaq> results = new List<ProductModelSoftpaq>();

			try
			{
				XmlReader xmlReader = XmlReader.Create(xmlStream);

				while (xmlReader.Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ProductModel")
					{
						string pId = xmlReader.GetAttribute("Id");
						// A first ProductModel with another Id ends the scan with an empty list,
						// the same way GetModelOS does.
						if (!pId.Equals(productId))
						{
							// not the requested product model
							break;
						}

						while (xmlReader.Read())
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "OS")
							{
								string osEId = xmlReader.GetAttribute("Id");
								if (osEId.Equals(osId))
								{
									while (xmlReader.Read())
									{
										if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Lang")
										{
											string langId = xmlReader.GetAttribute("Id");
											if (langId.Equals(languageId))
											{
												while (xmlReader.Read())
												{
													if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SP")
													{
														string spId = xmlReader.GetAttribute("Id");
														string removed = xmlReader.GetAttribute("S");
														// Only packages whose S attribute is exactly "0" are
														// taken; a missing S skips the package.
														if (spId != null && removed != null && removed.Equals("0"))
														{
															bool isBIOS = false;
															string biosVersion = String.Empty;
															// Each listed package reopens and scans the model
															// catalog twice, once here and once for the product
															// name, so the cost grows with the package count
															// times the catalog size.
															IsBIOSUpdate(spId, out isBIOS, out biosVersion);

															string productName = String.Empty;
															string systemId = String.Empty;
															GetProductName(productId, out productName, out systemId);

															if (isBIOS)
															{
																ProductModelSoftpaq psp = new ProductModelSoftpaq(spId);
																psp.ProductId = productId;
																psp.SystemId = systemId;
																psp.ProductName = productName;
																psp.OSId = osId;
																psp.LangId = langId;
																psp.Version = biosVersion;
																results.Add(psp);
															}
														}
													}
													else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Lang")
													{
														return results;
													}
												}
											}
										}
										else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "OS")
										{
											// out of the os portion of the model... we can move to the next Product
											return results;
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return results;
		}

		/// <summary>
		/// Returns the os name for the specified os id
		/// </summary>
		/// <param name="osId"></param>
		/// <returns></returns>
		public string GetOSName(string osId)
		{
			// check for the os name in our dictionary
			if (!this.osNames.ContainsKey(osId))
			{
				FileStream modelCatalogStream = null;
				try
				{
					modelCatalogStream = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
					XmlReader xmlReader = XmlReader.Create(modelCatalogStream);

					while (xmlReader.Read())
					{
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "OperatingSystem")
						{
							string id = xmlReader.GetAttribute("Id");
							// The cache is filled only on a hit, so an unknown OS id reopens and
							// rescans the file on every call.
							if (id != null && !id.Equals(osId))
							{
								continue;
							}

							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
								{
									while (xmlReader.Read())
									{
										if (xmlReader.NodeType == XmlNodeType.Text)
										{
											if (xmlReader.Value != null)
											{
												// Add would throw if the key existed, but this
												// branch runs only when the key was absent.
												this.osNames.Add(osId, xmlReader.Value);
												return xmlReader.Value;
											}
											else
											{
												return String.Empty;
											}
										}
										else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "OperatingSystem")
										{
											return String.Empty;
										}
									}
								}
							}
						}
					}

					return String.Empty;
				}
				catch (Exception)
				{
					return String.Empty;
				}
				finally
				{
					if (modelCatalogStream != null)
					{
						modelCatalogStream.Close();
					}
				}
			}
			else
			{
				return this.osNames[osId];
			}
		}

		private void GetProductName(string productId, out string productName, out string systemId)
		{
			productName = String.Empty;
			systemId = String.Empty;

			// Returns once both Name and SystemID texts have been read. A text of "false" is
			// skipped so a later text node can be used.
			int resultsFound = 0; // we're looking for two things

			FileStream modelCatalogStream = null;

			try
			{
				modelCatalogStream = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

				XmlReader xmlReader = XmlReader.Create(modelCatalogStream);

				while (xmlReader.Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ProductModel")
					{
						string pId = xmlReader.GetAttribute("Id");
						// An element without an Id is treated as a match and its name is read.
						if (pId != null && !pId.Equals(productId))
						{
							continue;
						}

						while (xmlReader.Read())
						{
							if (resultsFound == 2)
							{
								return;
							}

							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text && xmlReader.Value != null)
									{
										if (xmlReader.Value.Equals("false"))
										{
											continue;
										}

										productName = xmlReader.Value;
										resultsFound++;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ProductModel")
									{
										break;
									}
								}
							}

							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SystemID")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text && xmlReader.Value != null)
									{
										if (xmlReader.Value.Equals("false"))
										{
											continue;
										}

										systemId = xmlReader.Value;
										resultsFound++;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ProductModel")
									{
										break;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (modelCatalogStream != null)
				{
					modelCatalogStream.Close();
				}
			}
		}

		private void IsBIOSUpdate(string spId, out bool IsBIOSUpdate, out string BIOSVersion)
		{
			IsBIOSUpdate = false;
			BIOSVersion = String.Empty;

			FileStream modelCatalogStream = null;

			string category = String.Empty;
			string version = String.Empty;

			try
			{
				modelCatalogStream = new FileStream(this.modelCatalogFilename, FileMode.Open, FileAccess.Read, FileShare.Read);

				XmlReader xmlReader = XmlReader.Create(modelCatalogStream);

				while (xmlReader.Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Softpaq")
					{
						string id = xmlReader.GetAttribute("Id");
						if (id != null && !id.Equals(spId))
						{
							continue;
						}

						while (xmlReader.Read())
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Category")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										category = xmlReader.Value;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Category")
									{
										break;
									}
								}
							}
							else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Version")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										version = xmlReader.Value;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Version")
									{
										break;
									}
								}
							}
							else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Softpaq")
							{
								// category is never null here, so the first Softpaq that matches,
								// or that has no Id, decides the result at its end tag.
								if (category != null)
								{
									if (category.Equals("BIOS"))
									{
										IsBIOSUpdate = true;
										BIOSVersion = version;
										return;
									}
									else
									{
										IsBIOSUpdate = false;
										return;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
				return;
			}
			finally
			{
				if (modelCatalogStream != null)
				{
					modelCatalogStream.Close();
				}
			}
		}

		/// <summary>
		/// Compares two package ids as integers. An empty or non-numeric id counts as 0, so any
		/// positive id beats the empty starting value "" in the callers. Ties return 0, so the
		/// first of equal ids is kept.
		/// </summary>
		private int CompareSoftpaq(string softPaq1, string softPaq2)
		{
			int softPaq1Value = 0;
			int softPaq2Value = 0;

			if (!softPaq1.Equals(String.Empty))
			{
				try
				{
					softPaq1Value = Convert.ToInt32(softPaq1);
				}
				catch (Exception)
				{
				}
			}

			if (!softPaq2.Equals(String.Empty))
			{
				try
				{
					softPaq2Value = Convert.ToInt32(softPaq2);
				}
				catch (Exception)
				{
				}
			}

			if (softPaq1Value < softPaq2Value)
			{
				return -1;
			}
			else if (softPaq1Value == softPaq2Value)
			{
				return 0;
			}
			else if (softPaq1Value > softPaq2Value)
			{
				return 1;
			}
			else
			{
				// Unreachable for integer values, since one of the three comparisons above always
				// holds.
				return -2;
			}
		}


		private bool GetCatalogProductId(string productName, Stream xmlStream, out string productId)
		{
			productId = String.Empty;

			// strip out the last token on the product name
			string shortName = String.Empty;

			{
				// The last space-separated token is used as the short name, e.g. "Compaq 6301"
				// gives "6301"; a name with no spaces is used whole.
				string[] tokens = productName.Split(' ');
				shortName = tokens[tokens.Length - 1];
			}

			// retreive the product info from the model catalog
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ProductModel")
				{
					// Set before matching and cleared again when no model matches.
					productId = xmlReader.GetAttribute("Id");

					while (xmlReader.Read())
					{
						//
						// check the full product name
						//
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									// A case-insensitive prefix match, so "6301" also matches a
									// catalog name "6301LA"; the first matching model in file
									// order wins.
									if (xmlReader.Value.StartsWith(productName, StringComparison.InvariantCultureIgnoreCase))
									{
										return true;
									}
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Name")
								{
									break;
								}
							}
						}

						//
						// check the product short name
						//
						else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ShortName")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									if (xmlReader.Value.Equals(shortName, StringComparison.InvariantCultureIgnoreCase))
									{
										return true;
									}
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ShortName")
								{
									break;
								}
							}
						}

						if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ProductModel")
						{
							break;
						}
					}
				}
			}

			productId = String.Empty;
			return false;
		}

		private bool GetCatalogOSId(string osName, string osArchitecture, Stream xmlStream, out string osId, out string ssmName)
		{
			osId = String.Empty;
			ssmName = String.Empty;

			// retreive the product info from the model catalog
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "OperatingSystem")
				{
					osId = xmlReader.GetAttribute("Id");

					while (xmlReader.Read())
					{
						// if the architecture is empty then this is actually Product History File version 7
						// we'll ignore the architecture for Product History File version 7 since it does not have architecture information
						// we'll compare the os name using SSM name... rather than the MS name
						if (osArchitecture.Equals(String.Empty))
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Name")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										{
											// A match returns at once, so ssmName is kept only if
											// SSMName came before the matching Name inside the
											// same OperatingSystem element.
											if (xmlReader.Value.Contains(osName))
											{
												return true;
											}
										}
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Name")
									{
										break;
									}
								}
							}
							else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SSMName")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										// Reset by each OperatingSystem element only when one
										// holds SSMName, so a later OS that lacks it keeps the
										// previous OS's value.
										ssmName = xmlReader.Value;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "SSMName")
									{
										break;
									}
								}
							}

							if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "OperatingSystem")
							{
								break;
							}
						}
						else
						{
							// check the MSName
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "MSName")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										// Substring matching on both parts, case-sensitive:
										// "Windows 7" with "64-bit" matches any MSName containing
										// both texts.
										if (xmlReader.Value.Contains(osName) && xmlReader.Value.Contains(osArchitecture))
										{
											return true;
										}
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "MSName")
									{
										break;
									}
								}
							}
							else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SSMName")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										ssmName = xmlReader.Value;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "SSMName")
									{
										break;
									}
								}
							}
						}

						if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "OperatingSystem")
						{
							break;
						}
					}
				}
			}

			osId = String.Empty;
			ssmName = String.Empty;
			return false;
		}

		private bool GetCatalogLanguageId(string osLanguageId, Stream xmlStream, out string languageId)
		{
			languageId = String.Empty;

			// retreive the product info from the model catalog
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Language")
				{
					// As with the OS lookup, a miss leaves an empty Language Id in the out value.
					languageId = xmlReader.GetAttribute("Id");

					while (xmlReader.Read())
					{
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "LCID")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									// LCIDs compare as exact strings, so "1033" does not match
									// "01033".
									if (xmlReader.Value.Equals(osLanguageId))
									{
										return true;
									}
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "LCID")
								{
									break;
								}
							}
						}

						if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Language")
						{
							break;
						}
					}
				}
			}

			languageId = String.Empty;
			return false;
		}


		private bool GetModelOS(string productId, Stream xmlStream, out List<string> modelOS)
		{
			modelOS = new List<string>();

			string pId = String.Empty;
			string osId = String.Empty;

			// retreive the model information
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ProductModel")
				{
					pId = xmlReader.GetAttribute("Id");

					// The product file is assumed to hold this model as its first ProductModel;
					// any other first model ends the search with false.
					if (!pId.Equals(productId))
					{
						// we've already parsed past this product model... move on to the next one
						return false;
					}

					while (xmlReader.Read())
					{
						// Collects OS ids across the rest of the document, not only inside this
						// model, and duplicates are kept; the caller skips them with ContainsKey.
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "OS")
						{
							osId = xmlReader.GetAttribute("Id");
							if (osId != null)
							{
								modelOS.Add(osId);
							}
						}
					}
				}
			}

			return true;
		}

		private bool GetModelSoftPaqs(string productId, string osId, string osLanguageId, Stream xmlStream, out List<string> modelSoftPaqs)
		{
			modelSoftPaqs = new List<string>();

			string pId = String.Empty;
			string oId = String.Empty;
			string olId = String.Empty;
			string spId = String.Empty;

			// retreive the model information
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			while (xmlReader.Read())
			{
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ProductModel")
				{
					pId = xmlReader.GetAttribute("Id");

					// As in GetModelOS, only the first ProductModel of the product file is
					// considered.
					if (!pId.Equals(productId))
					{
						// we've already parsed past this product model... move on to the next one
						return false;
					}

					while (xmlReader.Read())
					{
						// read the os id
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "OS")
						{
							oId = xmlReader.GetAttribute("Id");
							if (oId.Equals(osId))
							{
								// read the language id
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Lang")
									{
										olId = xmlReader.GetAttribute("Id");
										if (olId.Equals(osLanguageId))
										{
											// read the softpaq ids
											while (xmlReader.Read())
											{
												if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SP")
												{
													spId = xmlReader.GetAttribute("Id");
													// The Id can be null when an SP element lacks it;
													// null entries are kept in the list.
													modelSoftPaqs.Add(spId);
												}

												if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Lang")
												{
													// end of lang element... ready for next product model
													return true;
												}
											}
										}
									}

									if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "OS")
									{
										// out of the os portion of the model... we can move to the next Product
										break;
									}
								}
							}
						}

						if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ProductModel")
						{
							// a model could have been parsed... OS did not match... move to next model
							break;
						}
					}
				}
			}

			return false;
		}

		private bool GetDriverSoftPaqs(string hardwareId, Stream xmlStream, List<string> driverSoftPaqs)
		{
			bool readSoftpaqs = false;

			try
			{
				XmlReader xmlReader = XmlReader.Create(xmlStream);

				while (xmlReader.Read())
				{
					if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "HW")
					{
						while (xmlReader.Read())
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "HWID")
							{
								// read the hardware id associated with the softpaqs
								while (xmlReader.Read())
								{
									// Exact case-sensitive comparison of the whole HWID text.
									if (xmlReader.NodeType == XmlNodeType.Text && xmlReader.Value.Equals(hardwareId))
									{
										readSoftpaqs = true;
										break;
									}

									if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "HWID")
									{
										break;
									}
								}
							}

							// After a matched HWID, only the next SP element in the same HW block
							// is taken; later SP siblings are skipped because the flag is cleared.
							if (readSoftpaqs && xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "SP")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										driverSoftPaqs.Add(xmlReader.Value);
										readSoftpaqs = false;
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "SP")
									{
										readSoftpaqs = false;
										break;
									}
								}
							}

							if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "HW")
							{
								// we've already parsed past this hardware element... move on to the next one
								readSoftpaqs = false;
								break;
							}
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		private bool GetBIOSSoftPaqs(List<string> modelSoftPaqs, Stream xmlStream, out List<string> biosSoftPaqs)
		{
			biosSoftPaqs = new List<string>();

			// retreive the model information
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			string spId = String.Empty;

			while (xmlReader.Read())
			{
				// go through the softpaq configuration and pick out bios updates
				// we only care about bios updates because we're looking for the latest bios version
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Softpaq")
				{
					spId = xmlReader.GetAttribute("Id");

					// Only Softpaq entries listed for this model are checked; their order in the
					// output follows the model catalog, not the model list.
					if (modelSoftPaqs.Contains(spId))
					{
						while (xmlReader.Read())
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Category")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text && xmlReader.Value.Equals("BIOS"))
									{
										biosSoftPaqs.Add(spId);
										break;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Category")
									{
										break;
									}
								}
							}

							if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Softpaq")
							{
								break;
							}
						}
					}
				}
			}

			return true;
		}

		private bool GetSoftpaqVersion(string softPaqId, Stream xmlStream, out string version)
		{
			version = String.Empty;

			// retreive the model information
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			string spId = String.Empty;

			while (xmlReader.Read())
			{
				// locate the requested softpaq
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Softpaq")
				{
					spId = xmlReader.GetAttribute("Id");

					if (softPaqId.Equals(spId))
					{
						while (xmlReader.Read())
						{
							if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Version")
							{
								while (xmlReader.Read())
								{
									if (xmlReader.NodeType == XmlNodeType.Text)
									{
										version = xmlReader.Value;

										return true;
									}
									else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Version")
									{
										break;
									}
								}
							}

							if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Softpaq")
							{
								break;
							}
						}
					}
				}
			}

			return false;
		}

		private bool GetSoftpaqURLs(string softPaqId, Stream xmlStream, out string url, out string cvaURL, out string releaseNotesURL)
		{
			url = String.Empty;
			cvaURL = String.Empty;
			releaseNotesURL = String.Empty;

			// retreive the model information
			XmlReader xmlReader = XmlReader.Create(xmlStream);

			// Counts Url, CvaFileUrl and ReleaseNotesUrl; a repeated element would be counted
			// again.
			int urlMatches = 0; // we're looking for a total of three urls

			while (xmlReader.Read())
			{
				// locate the requested softpaq
				if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Softpaq" && xmlReader.GetAttribute("Id").Equals(softPaqId))
				{
					while (xmlReader.Read())
					{
						// get the softpaq url reference
						if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "Url")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									url = xmlReader.Value;
									urlMatches++;

									break;
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Url")
								{
									break;
								}
							}
						}

						// get the cvafile reference
						else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "CvaFileUrl")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									cvaURL = xmlReader.Value;
									urlMatches++;

									break;
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "CvaFileUrl")
								{
									break;
								}
							}
						}

						// get the release notes url
						else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "ReleaseNotesUrl")
						{
							while (xmlReader.Read())
							{
								if (xmlReader.NodeType == XmlNodeType.Text)
								{
									releaseNotesURL = xmlReader.Value;
									urlMatches++;

									break;
								}
								else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ReleaseNotesUrl")
								{
									break;
								}
							}
						}

						if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "Softpaq")
						{
							break;
						}
					}

					// Success requires that all three URL elements held text. The out values still
					// hold whatever was found, even when false is returned.
					if (urlMatches == 3)
					{
						return true;
					}

					// Only the first Softpaq with the matching Id is examined; the method returns
					// here whether or not its URLs were complete.
					return false;
				}
			}

			return false;
		}

		private bool GetSoftPaqFileVersion(string cvaURL, string driverFilename, string ssmOSName, out string driverVersion)
		{
			driverVersion = String.Empty;

			//
			// download the CVA file
			//
			///////////////////////////////////////////////

			Stream cvaStream = null;
			MemoryStream uncompressedBuffer = new MemoryStream();

			WebResponse cvaResponse = null;

			StreamReader sr = null;

			try
			{
				// download the CVA file
				WebRequest cvaRequest = WebRequest.Create(cvaURL);
				// If there is no response, the buffer stays empty, the line loop never runs, and
				// the method returns false with an empty version.
				if (cvaRequest != null)
				{
					cvaResponse = cvaRequest.GetResponse();
					if (cvaResponse != null)
					{
						cvaStream = cvaResponse.GetResponseStream();

						// copy the CVA file into memory
						{
							const int BUFFER_SIZE = 1024;
							byte[] buffer = new byte[BUFFER_SIZE];

							int bytesRead;
							do
							{
								// Copies the whole response into memory before parsing, so the
								// network stream is not read line by line. A Read result of zero
								// ends the loop.
								bytesRead = cvaStream.Read(buffer, 0, BUFFER_SIZE);
								uncompressedBuffer.Write(buffer, 0, bytesRead);
							}
							while (bytesRead > 0);
						}
					}
				}

				// rewind the buffer
				uncompressedBuffer.Seek(0, SeekOrigin.Begin);

				sr = new StreamReader(uncompressedBuffer);
				string line = String.Empty;
				string ssmOSMatch = String.Empty;
				while (sr.Peek() >= 0)
				{
					line = sr.ReadLine();
					// The section header must start the line exactly. Only the first such section
					// that yields a match returns; otherwise scanning goes on through later lines.
					if (line.StartsWith("[DetailFileInformation]"))
					{
						do
						{
							// ReadLine returns null at end of stream, which also ends the
							// section.
							line = sr.ReadLine();
							if (line == null)
							{
								break;
							}

							// save file information if the SSM matches the OS name
							if (line.EndsWith(ssmOSName))
							{
								// save the match in case there's no match for the driver filename
								ssmOSMatch = line;

								// attempt to match the driver filename
								if (line.StartsWith(driverFilename))
								{
									driverVersion = this.ReadCVAFileVersion(line);

									return true;
								}
							}
						}
						while (!line.Equals(String.Empty));

						// there was no match for the driver filename, return the first os match
						if (!ssmOSMatch.Equals(String.Empty))
						{
							driverVersion = this.ReadCVAFileVersion(ssmOSMatch);

							return true;
						}
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				// Closing the reader also closes the memory buffer, so the later Close on the
				// buffer runs a second time without effect.
				if (sr != null)
					sr.Close();
				if (cvaResponse != null)
					cvaResponse.Close();
				if (cvaStream != null)
					cvaStream.Close();
				if (uncompressedBuffer != null)
					uncompressedBuffer.Close();
			}

			return false;
		}

		private string ReadCVAFileVersion(string fileInformationLine)
		{
			string[] tokens = fileInformationLine.Split(',');

			// A detail line must split into exactly six comma-separated tokens; tokens 1 to 4 hold
			// the version parts and the rest are not read. Any other count yields an empty string.
			if (tokens.Length == 6)
			{
				try
				{
					int v0 = ReadHexVersionComponent(tokens[1]);
					int v1 = ReadHexVersionComponent(tokens[2]);
					int v2 = ReadHexVersionComponent(tokens[3]);
					int v3 = ReadHexVersionComponent(tokens[4]);

					return new Version(v0, v1, v2, v3).ToString();
				}
				catch (Exception)
				{
				}
			}

			return String.Empty;
		}

		private int ReadHexVersionComponent(string hexVersionComponent)
		{
			int component = 0;

			if (hexVersionComponent.Length == 6)
			{
				// Takes the four hex digits after a two-character prefix, so a six-character token
				// such as "0x0A1F" becomes 0x0A1F = 2591. Any other length gives 0, and non-hex
				// digits throw, which ReadCVAFileVersion catches.
				component = Int32.Parse(hexVersionComponent.Substring(2, 4), System.Globalization.NumberStyles.HexNumber);
			}

			return component;
		}
	}
}
