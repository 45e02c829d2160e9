using System;
using System.IO;
using System.Xml;

using CrystalDecisions.Shared;  
using CrystalDecisions.CrystalReports.Engine;  
using CrystalDecisions.ReportSource;
using CrystalDecisions.ReportAppServer;    
using CrystalDecisions.ReportAppServer.DataDefModel;    
using CrystalDecisions.ReportAppServer.ClientDoc;  
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.ReportDefModel; 

using sysproreportingservices;      

namespace ZENVIVIK
{
    /// <summary>
    /// This class is used to configure a crystal report to be populated
    /// with an xml data file using the legacy connection.dll.
    /// by passing in the .xml file, .xsd and a ReportDocument class
    /// and making a call to SetupReportXmlAndWebServiceDataSource.
    /// 
    /// NOTE - the ReportDocument object needs to be instantiated before using this class
    /// </summary>
    public class SRS_XML_DSSetup
    {

        #region Properties

        /// <summary>
        /// Get/Set whether the schema is a document or not
        /// </summary>
        public bool isDocument { get; set; }
        
        /// <summary>
        /// Get/Set the xml data file name we are going to import. 
        /// This process is for .xml files only.
        /// </summary>
        private string XMLFilePath { get; set; }

        /// <summary>
        /// Get/Set the .xsd file name we are going to import. 
        /// This process is for .xml files only.
        /// </summary>
        private string XSDFilePath { get; set; }

        /// <summary>
        /// Get/Set the report document that is being configured.
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }

        /// <summary>
        /// Get/Set the name of the root element table.
        /// </summary>
        private string RootElementName { get; set; }  
        #endregion
 
        #region Constructors

        /// <summary>
        /// helper constructor to setup the class
        /// </summary>
        /// <param name="_XMLFilePath">The xml data file to process</param>
        /// <param name="_XSDFilePath">The xsd file to process</param>

        public SRS_XML_DSSetup(string _XMLFilePath, string _XSDFilePath, ref ReportDocument _reportDocument)
           
        {
            // The report is stored by reference, so the ReportDocument passed in is the one that
            // gets changed and must be instantiated beforehand.
            XMLFilePath = _XMLFilePath;
            XSDFilePath = _XSDFilePath;
            _ReportDocument = _reportDocument;

        }

        #endregion

        #region sub routines

        /// <summary>
        /// This routine is called to configure the report with the .xml and .xsd data sources
        /// </summary>

        internal void SetupReportXmlAndWebServiceDataSource()
        {
            try
            {
                // The XML file is checked first, then the XSD file, then the report, so the
                // message names only the first missing item.
                if (!File.Exists(XMLFilePath))
                {
                    throw new InvalidProgramException(String.Format("The XML file {0} does not exist.", XMLFilePath));
                }
                if (!File.Exists(XSDFilePath))
                    {
                        throw new InvalidProgramException(String.Format("The XSD file {0} does not exist.", XSDFilePath));
                      
                    }
                else
                   {
                        if (_ReportDocument == null)
                        {
                            throw new InvalidProgramException(String.Format("The ReportDocument Object is null"));
                       }

                   }
                
                CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo conn_Info;
                DatabaseController dbc = _ReportDocument.ReportClientDocument.DatabaseController;
                ISCRTable l_table;
                ISCRPropertyBag l_bag, l_newbag;

                    //check the main report and setup the data source(s)
                    foreach (ISCRTable currentTable in dbc.Database.Tables) 
                    {
                        // SetTableLocation needs both the table as it is and its changed copy, so
                        // changes go to a deep clone and the original is passed alongside it.
                        l_table = currentTable.Clone(true);
                        conn_Info = l_table.ConnectionInfo;

                        //get the property bag to ammend the properties
                        l_newbag = conn_Info.Attributes;

                        if (isDocument == true)
                        {
                            // The rename only reaches the report when the connection is CRQE on
                            // crdb_xml.dll, because the clone is applied only inside that branch.
                            CheckDocumentTableNames(ref l_table, currentTable);
                        }

                        // Only CRQE connections through crdb_xml.dll are repointed; tables with
                        // any other connection kind or driver keep their current location.
                        if (conn_Info.Kind == CrConnectionInfoKindEnum.crConnectionInfoKindCRQE && l_newbag.get_StringValue("Database DLL").ToLower() == "crdb_xml.dll")
                        {
                            l_bag = new PropertyBagClass();

                            l_bag.Add("Local Schema File", XSDFilePath);
                            l_bag.Add("Local XML File", XMLFilePath);

                            //alter the properties so that a new connection can open
                           l_newbag["QE_LogonProperties"] = l_bag;
                           // The server description joins both paths with one space, for example
                           // "C:\d\a.xml C:\d\a.xsd".
                           l_newbag["QE_ServerDescription"] = XMLFilePath + " " + XSDFilePath;

                            try
                            {
                                // A table that cannot be moved fails the setup, so the report is
                                // not left on its old data source unnoticed.
                                dbc.SetTableLocation(currentTable, l_table);
                            }
                            catch (Exception)
                            {
                                throw;
                            }

                        }
                    }
                    //now check the subreports setup of the xml file, we tell the xml file not to use the
                    //subreport data connection information
                    if (_ReportDocument.Subreports.Count > 0)
                    {
                        for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                        {
                          
                            // Subreport databases are looked up by subreport name, so each
                            // subreport's tables are read through the client document's subreport
                            // controller.
                            foreach (ISCRTable s_Table in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables)
                            {
                                if (s_Table.Name == RootElementName)
                                {
                                    // A subreport table whose name matches RootElementName is
                                    // removed by alias through the main report's database
                                    // controller and is not repointed.
                                    dbc.RemoveTable(s_Table.Alias);
                                }
                                else
                                {
                                    l_table = s_Table.Clone(true);
                                    conn_Info = l_table.ConnectionInfo;

                                    l_newbag = conn_Info.Attributes;

                                    // Subreport tables are repointed only when their connection
                                    // uses crdb_xml.dll, compared case-insensitively, as main
                                    // report tables are.
                                    if (l_newbag.get_StringValue("Database DLL").ToLower() == "crdb_xml.dll")
                                    {
                                        if (isDocument == true)
                                        {
                                            CheckDocumentTableNames(ref l_table, s_Table);
                                        }

                                        if (conn_Info.Kind == CrConnectionInfoKindEnum.crConnectionInfoKindCRQE)
                                        {
                                            l_bag = new PropertyBagClass();

                                            l_bag.Add("Local Schema File", XSDFilePath);
                                            l_bag.Add("Local XML File", XMLFilePath);

                                            //alter the properties so that a new connection can open
                                           l_newbag["QE_LogonProperties"] = l_bag;
                                           l_newbag["QE_ServerDescription"] = XMLFilePath + " " + XSDFilePath;

                                            try
                                            {
                                                // The subreport name tells the controller which
                                                // subreport owns the table being moved.
                                                _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, s_Table, l_table);

                                            }
                                            catch (Exception)
                                            {
                                                throw;
                                            }

                                        }
                                    }
                                }

                            }
                        }

                    }

                    //kill objects
                    conn_Info = null;
                    dbc = null;
                    l_table = null;
                    l_bag = null;
                    l_newbag = null;

            }
            catch (Exception)
            {
              
               throw;
            }
            finally
            {
                // The flag is cleared even when setup fails, so every call that needs document
                // table renaming must set isDocument again beforehand.
                isDocument = false;
            }
        }

        #endregion

        #region Legacy Reporting

        /// <summary>
        /// This is the code to tell use(s) that they are using legacy report connections
        /// we version the legacy reports so that we know what they are using.
        /// </summary>
    
       public void UseLegacyReporting(sysproreportingservices.sysproreportingservices CCIObject, bool ShowCoverSheet,
                                   System.Xml.XmlDocument XmlThemeFile,int PaperSize)
        {
            try
            {  

       
                // The cover sheet, theme, and paper size choices go to the system information step
                // only; the data source setup does not use them.
                SystemInfoQueryOptions si = new SystemInfoQueryOptions(CCIObject, ShowCoverSheet, XmlThemeFile,PaperSize);
             
                // System information is added before the tables are repointed, so the data source
                // is set against the layout as that step leaves it.
                si.SetupSystemInformation(XMLFilePath, _ReportDocument);

                SetupReportXmlAndWebServiceDataSource();

             }
            catch (Exception ex)
            {

                throw ex;
            }
        }


         public void SetupLegacyReportingXmlAndWebService()
        {
            try
            {
                // This path sets up the data source without adding system information first.
                SetupReportXmlAndWebServiceDataSource();
             }
            catch (Exception ex)
            {

                throw ex;
            }
        
        }

        #endregion     
 
        /// <summary>
        /// This is the code to renamed the ISCRTable property of "QualifiedName" 
        /// BECAUSE in document versions
        /// there are underscore (_) characters in the table names in the xml file
        /// but in the legacy connectors
        /// the underscores are replaced by spaces
        /// </summary>
        private void CheckDocumentTableNames(ref ISCRTable crTableNew, ISCRTable CrTableOld)
        {
            try
            {
                // Table names are compared without regard to case, and each table matches at most
                // one branch. Example: "...DetailLine/BalanceBroughtForward" gets the qualified
                // name "...DetailLine/Balance_Brought_Forward".
                if (String.Compare(CrTableOld.Name, "Documents/Document/DetailData/DetailLine/BalanceBroughtForward", true) == 0)
                {
                    // Replace changes every occurrence of the word in the qualified name, not only
                    // the last segment.
                    crTableNew.QualifiedName = CrTableOld.QualifiedName.Replace("BalanceBroughtForward", "Balance_Brought_Forward");
                }
                else if (String.Compare(CrTableOld.Name, "Documents/Document/DetailData/DetailLine/Monthtodate", true) == 0)
                {
                    crTableNew.QualifiedName = CrTableOld.QualifiedName.Replace("Monthtodate", "Month_to_date");
                }
                else if (String.Compare(CrTableOld.Name, "Documents/Document/DetailData/DetailLine/PostDatedCheck", true) == 0)
                {
                    crTableNew.QualifiedName = CrTableOld.QualifiedName.Replace("PostDatedCheck", "Post_Dated_Check");
                }
            }
            catch
            {
                throw;
            }
        }            
        }
}
