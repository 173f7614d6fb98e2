/*
 * Explains why a file failed indexing by guessing its real format. When the analyzer setting is on
 * and the error does not mention encryption or a password, Analyze copies the file into the shared
 * temp folder under a fresh name for each format. It then tries the DOCX, MSG, PDF, Excel and DOC
 * parsers in turn, and the first one that opens the copy without throwing supplies the suggestion
 * and stops further probes. The temp copies are then deleted, and the combined message goes to the
 * SQL log or to the indexing-service text log, depending on the service settings.
 */
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using System;
using System.Data;
using System.IO;

namespace IDXService.BadExtensionAnalyzer
{
    public class ExtensionChecker
    {
        // Check the extension of files that would fail during indexing therefore we can provide reasons as to why they are failing when we log the error.
        public static void Analyze(string documentPath, string error)
        {
            // With the analyzer off, the caller's error is logged unchanged by the else branch at
            // the end.
            if (IDX.generalSettings.CustomSettings.EnableExtensionAnalyzer)
            {
                string documentText = string.Empty;
                string extension = Path.GetExtension(documentPath);
                // Path.GetExtension keeps the leading dot, so report.pdf gives "File does not
                // appear to be a .PDF file. ", and the trailing space separates this part from the
                // second part that is appended when logging.
                string badFileRootCause = "File does not appear to be a " + extension.ToUpper() + " file. ";
                // This default second part is kept only if every probe below fails.
                string badFileRootCausePartTwo = "The extension analyzer cannot work out what kind of file this is";
                // Lower-casing makes the match case-insensitive, so "Password required" and
                // "ENCRYPTED" both skip probing entirely. A null error goes on to probing.
                if (error != null && (error.ToLower().Contains("encrypt") || error.ToLower().Contains("password")))
                {
                    badFileRootCause = "File appears to be encrypted therefore no indexing can take place";
                    badFileRootCausePartTwo = string.Empty;
                }
                else
                {
                    // Each probe runs only while this is false, so the order DOCX, MSG, PDF,
                    // Excel, DOC decides which suggestion wins when more than one parser accepts
                    // the same bytes.
                    var classificationFound = false;
                    // File.Copy needs the target folder to exist.
                    if (!Directory.Exists(IDX.tempPath))
                    {
                        Directory.CreateDirectory(IDX.tempPath);
                    }
                    // Paths start empty so the cleanup below deletes only copies that a probe got
                    // as far as naming. A path set before a failed copy is still deleted, and
                    // File.Delete on a missing file does not throw.
                    var tempDocxPath = string.Empty;
                    var tempMsgPath = string.Empty;
                    var tempPdfPath = string.Empty;
                    var tempXlsxPath = string.Empty;
                    var tempDocPath = string.Empty;
                    if (!classificationFound)
                    {
                        try
                        {
                            // A new GUID for each copy keeps names unique across probes and
                            // concurrent calls, since File.Copy without overwrite throws if the
                            // target already exists. The extension matches the format being tried.
                            tempDocxPath = Path.Combine(IDX.tempPath, string.Format("{0}.docx", Guid.NewGuid()));
                            File.Copy(documentPath, tempDocxPath);
                            // Probing works on the copy, so the original is never opened for
                            // writing. Reaching Body.InnerText requires a main document part with
                            // a body, and any null along the way or any parse failure lands in the
                            // catch.
                            using (WordprocessingDocument doc = WordprocessingDocument.Open(tempDocxPath, true))
                            {
                                documentText = doc.MainDocumentPart.Document.Body.InnerText;
                                badFileRootCausePartTwo = "The extension analyzer suggests it might be a DOCX file";
                                classificationFound = true;
                            }
                        }
                        catch
                        {
                            // do nothing - will not be DOCX format
                        }
                    }
                    if (!classificationFound)
                    {
                        try
                        {
                            tempMsgPath = Path.Combine(IDX.tempPath, string.Format("{0}.msg", Guid.NewGuid()));
                            File.Copy(documentPath, tempMsgPath);
                            // Reading the sender, subject and body inside the using block means
                            // any exception while reading them counts as "not MSG".
                            using (var msg = new MsgReader.Outlook.Storage.Message(tempMsgPath, FileAccess.Read))
                            {
                                var senderEmail = msg.Sender.Email;
                                var senderDisplayName = msg.Sender.DisplayName;
                                var subject = msg.Subject;
                                var body = msg.BodyText;
                                badFileRootCausePartTwo = "The extension analyzer suggests it might be a MSG file";
                                classificationFound = true;
                            }
                        }
                        catch
                        {
                            // do nothing - will not be MSG format
                        }
                    }
                    if (!classificationFound)
                    {
                        try
                        {
                            tempPdfPath = Path.Combine(IDX.tempPath, string.Format("{0}.pdf", Guid.NewGuid()));
                            File.Copy(documentPath, tempPdfPath);
                            // Success here only needs the file to open and its Document to be
                            // read; no page content is checked.
                            using (org.pdfclown.files.File pdf = new org.pdfclown.files.File(tempPdfPath))
                            {
                                var document = pdf.Document;
                                badFileRootCausePartTwo = "The extension analyzer suggests it might be a PDF file";
                                classificationFound = true;
                            }
                        }
                        catch
                        {
                            // do nothing - will not be PDF format
                        }
                    }
                    if (!classificationFound)
                    {
                        try
                        {
                            // One .xls copy serves both XLS and XLSX, because the reader is
                            // created from the stream. A stream that no reader accepts throws and
                            // falls to the catch.
                            tempXlsxPath = Path.Combine(IDX.tempPath, string.Format("{0}.xls", Guid.NewGuid()));
                            File.Copy(documentPath, tempXlsxPath);
                            using (var stream = File.Open(tempXlsxPath, FileMode.Open, FileAccess.Read))
                            {
                                using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
                                {
                                    // NextResult moves to the next worksheet, so every row of
                                    // every sheet is read. A failure in Read or NextResult
                                    // abandons the Excel guess, while a failure on a single cell
                                    // does not.
                                    do
                                    {
                                        while (reader.Read())
                                        {
                                            string line = string.Empty;
                                            for (int i = 0; i < reader.FieldCount; i++)
                                            {
                                                string value = string.Empty;
                                                // The per-cell try keeps one unreadable cell from
                                                // failing the whole file; that cell contributes an
                                                // empty value instead.
                                                try
                                                {
                                                    var fieldType = reader.GetFieldType(i);
                                                    // These are separate ifs rather than else-ifs, so
                                                    // the last matching type sets the value, and a type
                                                    // not listed leaves it empty.
                                                    if (fieldType == typeof(double)) { value = reader.GetDouble(i).ToString(); }
                                                    if (fieldType == typeof(int)) { value = reader.GetInt32(i).ToString(); }
                                                    if (fieldType == typeof(bool)) { value = reader.GetBoolean(i).ToString(); }
                                                    if (fieldType == typeof(DateTime)) { value = reader.GetDateTime(i).ToString(); }
                                                    if (fieldType == typeof(TimeSpan)) { value = reader.GetDateTime(i).ToString(); }
                                                    if (fieldType == typeof(string)) { value = reader.GetString(i); }
                                                    if (fieldType == null) { value = string.Empty; }
                                                }
                                                catch
                                                {
                                                    // do n othing might not be a excel file 
                                                    value = string.Empty;
                                                }
                                                // Each cell ends with a comma, and rows are joined
                                                // with no separator: rows ("a","b") and ("c") give
                                                // "a,b,c,".
                                                line = line + value + ",";
                                            }
                                            documentText = documentText + line;
                                        }
                                    } while (reader.NextResult());
                                    // This is set only after all sheets were read without an
                                    // uncaught exception.
                                    badFileRootCausePartTwo = "The extension analyzer suggests it might be a XLS or XLSX file";
                                    classificationFound = true;
                                }
                            }
                        }
                        catch
                        {
                            // do nothing - will not be XLSX format
                        }
                    }
                    if (!classificationFound)
                    {
                        try
                        {
                            tempDocPath = Path.Combine(IDX.tempPath, string.Format("{0}.doc", Guid.NewGuid()));
                            File.Copy(documentPath, tempDocPath);
                            // The DOC loader's extracted text is not kept; only whether LoadText
                            // throws matters.
                            GetDocText.Doc.TextLoader textLoader = new GetDocText.Doc.TextLoader(tempDocPath);
                            string text;
                            textLoader.LoadText(out text);
                            badFileRootCausePartTwo = "The extension analyzer suggests it might be a DOC file";
                            classificationFound = true;
                        }
                        catch
                        {
                            // do nothing - will not be DOC format
                        }
                    }

                    // cleanup from the classifying of the bad file
                    try
                    {
                        // Each delete has its own try, so a locked copy does not stop the rest.
                        // The using blocks above have already closed the DOCX, MSG, PDF and Excel
                        // copies.
                        if (!string.IsNullOrEmpty(tempDocPath)) { File.Delete(tempDocPath); }
                    }
                    catch
                    {
                        // do nothing
                    }
                    try
                    {
                        if (!string.IsNullOrEmpty(tempDocxPath)) { File.Delete(tempDocxPath); }
                    }
                    catch
                    {
                        // do nothing
                    }

                    try
                    {
                        if (!string.IsNullOrEmpty(tempPdfPath)) { File.Delete(tempPdfPath); }
                    }
                    catch
                    {
                        // do nothing
                    }
                    try
                    {
                        if (!string.IsNullOrEmpty(tempMsgPath)) { File.Delete(tempMsgPath); }
                    }
                    catch
                    {
                        // do nothing
                    }
                    try
                    {
                        if (!string.IsNullOrEmpty(tempXlsxPath)) { File.Delete(tempXlsxPath); }
                    }
                    catch
                    {
                        // do nothing
                    }
                }
                // The SQL log takes the path and the message as separate arguments, while the text
                // log gets them joined as "path - message".
                if (IDX.serviceSettings.UseCustomSqlServer)
                {
                    Log.WriteSQlLog(documentPath, badFileRootCause + badFileRootCausePartTwo);
                }
                else
                {
                    Log.WriteLog(documentPath + " - " + badFileRootCause + badFileRootCausePartTwo, LogType.IndexingService);
                }
            }
            else
            {
                if (IDX.serviceSettings.UseCustomSqlServer)
                {
                    // A null error is logged as an empty string here. The text log below also
                    // treats null as empty when concatenating, giving "path - ".
                    Log.WriteSQlLog(documentPath, error == null ? "" : error);
                }
                else
                {
                    Log.WriteLog(documentPath + " - " + error, LogType.IndexingService);
                }
            }
        }
    }
}
