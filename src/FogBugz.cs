/*
 * Files a crash report as a new case through a web bug tracker's HTTP API and returns text
 * describing the outcome. Callers set the string properties and queue file paths, then call
 * Submit. Submit builds the case fields, copies queued files into a new folder on a store path,
 * lists their links in the event text, and hands the field dictionary to RunCommand. RunCommand
 * logs on lazily through Logon, keeps the token in the instance for later calls, posts multipart
 * form data and parses the XML reply. The store and serve locations come from the assembly's
 * configuration, picked by a location code taken from the machine name.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

namespace BugReporter
{
    /// <summary>
    /// One instance holds one report, and Submit appends to Message and Title. Calling Submit twice
    /// on the same instance therefore adds the description and file sections again and appends the
    /// callstack to the title a second time.
    /// </summary>
    class FogBugz
    {
        /// <summary>
        /// Endpoint for every logon and command request. Submit also builds the case link from it
        /// by dropping its last path segment.
        /// </summary>
        private string URL;
        /// <summary>
        /// Logon token reused by RunCommand. While it is null or empty, the next RunCommand logs on
        /// first.
        /// </summary>
        private string Token;
        /// <summary>
        /// Paths queued by AddFile. Submit copies each one into a new store folder and does not
        /// upload them as attachments.
        /// </summary>
        private List<string> Files;
        /// <summary>
        /// When set, Submit returns status text without dialogs, and RunCommand stays silent about
        /// attachments it cannot open.
        /// </summary>
        private bool IsUnattended;

        /// <summary>
        /// Rejects a null or empty endpoint before any configuration is read, then resolves the
        /// store and serve locations.
        /// </summary>
        public FogBugz(string URL, bool unattended)
        {
            if (String.IsNullOrEmpty(URL))
                throw new Exception("URL cannot be empty.");

            // A missing or unreadable config shows a message box here, even in unattended mode.
            DetermineLocationSpecificUrls();
            Files = new List<string>();
            this.URL = URL;
            // Submit compares ScreenShot with the empty string, so it starts as empty rather than
            // null.
            this.m_ScreenShot = "";
            this.IsUnattended = unattended;
        }

        // ---------------------------------------------------------------
        // ------------------- INTERNAL PROPERTY METHODS -----------------
        // ---------------------------------------------------------------
        #region Properties
        public string Title { get { return m_title; } set { m_title = value; } }
        private string m_title;
        public string Error { get { return m_error; } set { m_error = value; } }
        private string m_error;
        public string Version { get { return m_version; } set { m_version = value; } }
        private string m_version;
        public string Machine { get { return m_machine; } set { m_machine = value; } }
        private string m_machine;
        public string Message { get { return m_message; } set { m_message = value; } }
        private string m_message;
        public string Callstack { get { return m_callstack; } set { m_callstack = value; } }
        private string m_callstack;
        public string ScreenShot { get { return m_ScreenShot; } set { m_ScreenShot = value; } }
        /// <summary>
        /// Path of a single image that Submit sends as an attachment part and also appends to the
        /// event text.
        /// </summary>
        private string m_ScreenShot;
        public string StoreUrl { get { return m_StoreUrl; } set { m_StoreUrl = value; } }
        /// <summary>
        /// Folder prefix for copied files. Submit appends a GUID to it directly, so the value must
        /// end with a path separator, as the built-in default does.
        /// </summary>
        private string m_StoreUrl;
        public string ServeUrl { get { return m_ServeUrl; } set { m_ServeUrl = value; } }
        /// <summary>
        /// Path fragment placed between the file name and the GUID in each link line that Submit
        /// writes.
        /// </summary>
        private string m_ServeUrl;
        #endregion

        // ---------------------------------------------------------------
        // ------------------- INTERNAL STANDARD METHODS -----------------
        // ---------------------------------------------------------------
        #region Standard Methods
        public void AddFile(string file)
        {
            Files.Add(file);
        }

        /// <summary>
        /// Returns a status string in every outcome. Failures are caught and turned into text
        /// rather than thrown, and when the instance is attended, dialogs also show the result.
        /// </summary>
        public string Submit()
        {
            try
            {
                // autodetect known tags
                System.Text.RegularExpressions.Regex matchpattern = new System.Text.RegularExpressions.Regex(@"(?=AB_)\w{1,100}(?=: True)");
                // The lookaheads keep ": True" out of each match, so a line "AB_Render: True"
                // yields the tag AB_Render, while "AB_Render: False" yields nothing. A null
                // Message makes Match throw, and the outer catch returns that as error text.
                System.Text.RegularExpressions.Match matchresults = matchpattern.Match(Message);
                List<string> tags = new List<string>();
                while (matchresults.Success)
                {
                    tags.Add(matchresults.Value);
                    matchresults = matchresults.NextMatch();
                }
                // Every entry whose key does not start with File becomes a text part in
                // RunCommand's multipart body. Keys starting with File are read as attachment
                // paths.
                Dictionary<string, string> Parameters = new Dictionary<string, string>();

                Parameters.Clear();
                // Fixed case fields sent unchanged with every report.
                Parameters.Add("ixProject", "146");
                Parameters.Add("ixArea", "460");
                Parameters.Add("ixCategory", "1");
                Parameters.Add("ixPriority", "3");
                Parameters.Add("ixPersonAssignedTo", "1106");
                Parameters.Add("ixFixFor", "1");

                // Tags are space-separated. With no matches an empty string is still sent.
                Parameters.Add("sTags", string.Join(" ", tags.ToArray()));
                if (!string.IsNullOrEmpty(Machine))
                    Parameters.Add("sComputer", Machine);
                if (!string.IsNullOrEmpty(Version))
                    Parameters.Add("sVersion", Version);

                // Cleared when there is neither a callstack nor a usable error. Then no hash field
                // is sent, although the description text still goes into the event.
                bool bScoutDescription = true;
                // A null Version still concatenates, giving "Version:" with nothing after it.
                string ScoutDescription = "Version:" + Version + Environment.NewLine;
                if (!string.IsNullOrEmpty(Title))
                    ScoutDescription += Title;
                // A callstack takes precedence over Error, and Title is joined to the chosen
                // detail with no separator.
                if (!string.IsNullOrEmpty(Callstack))
                    ScoutDescription += Callstack;
                else
                {
                    const string GP = "General protection fault!";
                    // An error that begins with this fault text is treated as carrying no usable
                    // detail.
                    if (!string.IsNullOrEmpty(Error) && !Error.StartsWith(GP))
                        ScoutDescription += Error;
                    else
                    {
                        ScoutDescription += "No information was added to scout.  Callstack not present and error message invalid";
                        bScoutDescription = false;
                    }
                }
                if( bScoutDescription )
                {
                    // Encoding.ASCII turns non-ASCII characters into '?' before hashing.
                    // BitConverter renders the 16 MD5 bytes as 47 characters of hyphen-separated
                    // uppercase hex pairs, such as 0F-A3-..., so identical descriptions give
                    // identical values.
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    byte[] bs = System.Text.Encoding.ASCII.GetBytes(ScoutDescription);
                    bs = md5.ComputeHash(bs);
                    string s = BitConverter.ToString(bs);
                    Parameters.Add("sScoutDescription", s);
                }

                // The description is appended to the event text whether or not its hash was sent.
                Message += Environment.NewLine + Environment.NewLine + "[SCOUT DESCRIPTION]" + Environment.NewLine + ScoutDescription;

                if (Files.Count > 0)
                {
                    Message += Environment.NewLine + Environment.NewLine + "[FILES]" + Environment.NewLine;

                    // A fresh GUID names the folder, so each report's files get their own folder
                    // and equal file names from different reports do not meet.
                    Guid g = Guid.NewGuid();
                    string directory = m_StoreUrl + g.ToString();
                    try
                    {
                        // If creating the folder fails, no file is copied and a single failure
                        // line is written instead.
                        System.IO.Directory.CreateDirectory(directory);
                        foreach (string f in Files)
                        {
                            try
                            {
                                string filename = Path.GetFileName(f);
                                string dest = Path.Combine(directory, filename);
                                // File.Copy does not overwrite, so a second queued file with the
                                // same name fails and gets a failure line.
                                File.Copy(f, dest);
                                Message += "pretty://" + filename + m_ServeUrl + g.ToString() + "/" + filename + Environment.NewLine;
                            }
                            catch (Exception)
                            {
                                Message += "File copy failed (" + f + ")" + Environment.NewLine;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Message += "Directory creation failed (" + directory + ")" + Environment.NewLine;
                    }
                }

                // Counts attachment entries so the retry prompt appears only when something was
                // attached. Here the count is 0 or 1.
                int i = 0;
                if (this.ScreenShot != "")
                {
                    // The key File1 marks the screenshot path as an attachment. RunCommand
                    // renumbers attachment parts itself when it builds the body.
                    Parameters.Add("File" + string.Format("{0}", ++i), this.ScreenShot);
                    Message += ScreenShot + Environment.NewLine;
                }

                // The event text is fixed from here on, and a retry sends the same text.
                Parameters.Add("sEvent", Message);
                // With no title the error text stands in. The callstack is then appended with no
                // separator, and the result overwrites Title.
                if (string.IsNullOrEmpty(Title))
                    Title = Error;
                Title += Callstack;
                Parameters.Add("sTitle", Title);

                // in the event we receive an exception, ignore the files and try again
                bool bIgnoreFiles = false;
                XmlDocument RetDoc = null;
                // Runs once, or twice when the user agrees to drop attachments. The continue jumps
                // to the while test, which sees bIgnoreFiles set, and a successful call clears the
                // flag so the loop ends.
                do
                {
                    try
                    {
                        // RunCommand removes and re-adds cmd and token in this same dictionary, so
                        // passing it again on a retry does not hit a duplicate key.
                        RetDoc = this.RunCommand("new", Parameters, bIgnoreFiles);
                        bIgnoreFiles = false;
                    }
                    catch (Exception e)
                    {
                        string caption = "Error running command 'new'";
                        string text = "RunCommand failed with the following error:" + Environment.NewLine + Environment.NewLine +
                                    "Message: " + e.Message + Environment.NewLine + Environment.NewLine +
                                    "InnerException: " + e.InnerException + Environment.NewLine + Environment.NewLine +
                                    "It is likely that this bug has not been logged";

                        // Unattended runs give up at once, with no dialog and no retry.
                        if (IsUnattended)
                        {
                            bIgnoreFiles = false;
                            return "Submit failed.";
                        }

                        // Offers a retry without attachments only when an attachment entry was
                        // added.
                        if (i > 0)
                        {
                            text += ", would you like me remove the attached files and try again?";
                            if (System.Windows.Forms.DialogResult.Retry == 
                                System.Windows.Forms.MessageBox.Show(
                                    text,
                                    caption,
                                    System.Windows.Forms.MessageBoxButtons.RetryCancel,
                                    System.Windows.Forms.MessageBoxIcon.Question))
                            {
                                for (int x = 0; x < i; ++x)
                                    Parameters.Remove("File" + string.Format("{0}", x));
                                i = 0;
                                // The flag makes RunCommand leave out every File part and send a
                                // file count of 0.
                                bIgnoreFiles = true;
                                continue;
                            }
                            else
                                return "Submit failed.";
                        }
                        else
                        {
                            text += ".";
                            System.Windows.Forms.MessageBox.Show(
                                    text,
                                    caption,
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Error
                            );
                            bIgnoreFiles = false;
                            return "Submit failed.";
                        }
                    }
                }
                while ( bIgnoreFiles );

                string URLToBug = null;
                string error = null;
                string bugid = null;

                if (RetDoc != null)
                {
                    // An error element anywhere in the reply takes precedence, and its inner XML
                    // becomes the message.
                    XmlNodeList ErrNode = RetDoc.DocumentElement.GetElementsByTagName("error");
                    if (ErrNode.Count > 0)
                    {
                        XmlNode err = ErrNode.Item(0);
                        error = "Error submitting to FogBugz: " + err.InnerXml;
                    }
                    if (error == null) // No error, yay!
                    {
                        XmlNodeList CaseNode = RetDoc.DocumentElement.GetElementsByTagName("case");
                        if (CaseNode.Count > 0)
                        {
                            XmlNode node = CaseNode.Item(0);
                            // Only the ixBug attribute of the first case element is read.
                            foreach (XmlAttribute att in node.Attributes)
                            {
                                if (String.Compare(att.Name, "ixBug") == 0)
                                {
                                    bugid = att.Value;

                                    // The link base is the endpoint minus its last segment. For
                                    // example, a/b/api.asp splits into a, b and api.asp, giving
                                    // a/b/ and then a/b/default.asp?pgx=EV&ixBug= followed by the
                                    // id.
                                    string[] URLSplit = URL.Split('/');
                                    string baseURL = "";
                                    for (int j = 0; j < URLSplit.Length - 1; ++j)
                                        baseURL += URLSplit[j] + "/";

                                    URLToBug = baseURL + "default.asp?pgx=EV&ixBug=" + bugid;
                                }
                            }
                        }
                    }
                }

                string message;
                if (this.IsUnattended)
                {
                    // If the reply had no error and no case element, bugid and URLToBug stay null,
                    // and the link text comes out empty.
                    if( RetDoc != null && error == null )
                        message = "Bug posted - <a href=\"" + URLToBug + "\">bug number " + bugid + "</a>";
                    else
                        message = "Bug posted - but there may have been a problem with submission - (Error: " + error + ")";
                }
                else
                {
                    if (RetDoc != null) 
                    {
                        if (error != null)
                        {
                            System.Windows.Forms.MessageBox.Show(error, "Error", System.Windows.Forms.MessageBoxButtons.OK);
                            message = "Unknown error (" + error + ")";
                        }
                        else
                        {
                            string caption = "Bug filed";
                            string text = "Bug " + bugid + " successfully added.  You may view this bug at:";
                            // Attended success shows the link in a dialog, then returns the same
                            // text with an HTML anchor added.
                            BugReporter.GUI.HyperLinkMessageBox r = new BugReporter.GUI.HyperLinkMessageBox(caption, text, URLToBug);
                            r.ShowDialog();

                            text += " <a href=\"" + URLToBug + "\">" + URLToBug + "</a>";
                            message = text;
                        }
                    }
                    else
                        message = "Unknown error.";
                }

                return message;
            }
            catch (Exception e)
            {
                // Builds a multi-line text with the message, inner exception and stack trace, so
                // callers receive text instead of an exception.
                return "Error, FogBugz command failed" + 
                    Environment.NewLine + "\tMessage: " + e.Message + 
                    Environment.NewLine + "\tInnerException: " + e.InnerException + 
                    Environment.NewLine + "\tStack:" + Environment.NewLine + e.StackTrace;
            }
        }
        #endregion

        // ---------------------------------------------------------------
        // ------------------- INTERNAL HELPER METHODS -------------------
        // ---------------------------------------------------------------
        #region Helpers
        private void DetermineLocationSpecificUrls()
        {
            // Works in two passes. Defaults are taken first, from the config or built in, and then
            // keys prefixed with the machine's location code override them. For example, on
            // machine 2KGABC1 the code is ABC, so ABCServeUrl and ABCStoreUrl are looked up, and a
            // missing or empty key keeps the earlier value.
            string assemblyLocation = GetType().Assembly.Location;
            Configuration config = null;
            try
            {
                // Given a path, OpenExeConfiguration reads the .config file belonging to that
                // assembly. On failure config stays null and every lookup falls back to its
                // default.
                config = ConfigurationManager.OpenExeConfiguration(assemblyLocation);
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Couldn't load configuration alongside bug reporter. Falling back to defaults (Boston file store)");
            }

            m_ServeUrl = GetAppSetting(config, "DefaultServeUrl", @"/bos-crashreports/crashreports/");
            m_StoreUrl = GetAppSetting(config, "DefaultStoreUrl", @"\\fileserver.example\CrashReports\");

            // GetMachineLocation never returns null, so the override pass always runs. A machine
            // named exactly 2KG gives an empty code, so the plain keys ServeUrl and StoreUrl are
            // looked up.
            string location = GetMachineLocation();
            if (location != null)
            {
                m_ServeUrl = GetAppSetting(config, location + "ServeUrl", m_ServeUrl);
                m_StoreUrl = GetAppSetting(config, location + "StoreUrl", m_StoreUrl);
            }
        }

        /// <summary>
        /// Returns the stored value only when the configuration loaded, the key exists and the
        /// value is non-empty. An empty value counts as missing.
        /// </summary>
        private string GetAppSetting(Configuration Config, string Key, string DefaultValue)
        {
            if (Config != null)
            {
                KeyValueConfigurationElement element = Config.AppSettings.Settings[Key];
                if (element != null)
                {
                    string val = element.Value;
                    if (!string.IsNullOrEmpty(val))
                        return val;
                }
            }

            return DefaultValue;
        }

        private string GetMachineLocation()
        {
            // Machine names starting with 2KG use the three characters after that prefix as the
            // location code; others use their first three. A shorter name gives the characters
            // that are there.
            String machineName = Environment.MachineName;
            String result = null;
            // The prefix test ignores case and the result is upper-cased, so 2kgabc and 2KGABC
            // both give ABC.
            if (machineName.StartsWith("2KG", StringComparison.CurrentCultureIgnoreCase))
            {
                result = machineName.Substring(3, Math.Min(3, machineName.Length - 3)).ToUpper();
            }
            else 
            {
                result = machineName.Substring(0, Math.Min(3, machineName.Length)).ToUpper();
            }
            return result;
        }

        /// <summary>
        /// Posts a form logon and keeps the returned token in Token. An error reply sends a
        /// tracking mail and then throws, and through RunCommand that exception reaches Submit's
        /// retry handler. If sending the mail throws, that exception propagates instead. A reply
        /// whose first element is neither error nor token leaves Token null.
        /// </summary>
        private void Logon()
        {
            Token = null;
            const string user = "<USERNAME>";
            const string pass = "<PASSWORD>";
            // The loop never runs twice: a token reply, an error reply and any other first element
            // all clear the flag; the last leaves without a token.
            bool bTryLoginAgain = true;
            while (bTryLoginAgain)
            {
                if (bTryLoginAgain)
                {
                    // Initialize a UTF-8 encoding.
                    UTF8Encoding encoding = new UTF8Encoding();

                    // Create the web request.
                    HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(this.URL);
                    WebReq.Method = "POST";
                    WebReq.ContentType = "application/x-www-form-urlencoded";
                    // Supplies the current user's Windows credentials for HTTP authentication, in
                    // addition to the form logon fields.
                    WebReq.Credentials = CredentialCache.DefaultCredentials;

                    // Create POST data and convert it to a byte array.
                    string postData = "cmd=logon&email=" + user + "&password=" + pass;
                    byte[] data = encoding.GetBytes(postData);

                    WebReq.ContentLength = data.Length;

                    Stream newStream = WebReq.GetRequestStream();
                    newStream.Write(data, 0, data.Length);
                    newStream.Close();

                    HttpWebResponse httpWebResponse = (HttpWebResponse)WebReq.GetResponse();

                    // Return the response
                    StreamReader readStream = new StreamReader(httpWebResponse.GetResponseStream());

                    XmlDocument document = new XmlDocument();
                    // Trimmed first, because an XML declaration preceded by whitespace fails to
                    // parse.
                    string strOutput = readStream.ReadToEnd().Trim();
                    httpWebResponse.Close();
                    document.LoadXml(strOutput);

                    // Only the first child of the root element decides the outcome.
                    XmlNode firstNode = document.DocumentElement.FirstChild;
                    if (String.Compare(firstNode.Name, "error") == 0)
                    {
                        bTryLoginAgain = false;
                        XmlAttribute code = firstNode.Attributes["code"];
                        string sMessage = "Logon failed";
                        if (code != null)
                            sMessage += ": code(" + code.Value + ")";

                        TrackingEmail(sMessage);

                        throw new Exception(sMessage);
                    }
                    else if (String.Compare(firstNode.Name, "token") == 0)
                    {
                        Token = firstNode.InnerText;
                        bTryLoginAgain = false;
                    }
                    else
                        bTryLoginAgain = false;
                }
            }
        }

        /// <summary>
        /// Convenience overload that always includes attachment parts.
        /// </summary>
        private XmlDocument RunCommand(string Command, Dictionary<string, string> Parameters)
        {
            return RunCommand(Command, Parameters, false);
        }

        /// <summary>
        /// Sends one API command and returns the parsed XML reply. It throws on logon failure, on
        /// HTTP errors and on unparsable replies, and it adds cmd and token to the caller's
        /// dictionary as a side effect.
        /// </summary>
        private XmlDocument RunCommand(string Command, Dictionary<string, string> Parameters, bool bIgnoreFiles )
        {
            // Logs on only once per instance while the token stays set. Later commands reuse it.
            if (String.IsNullOrEmpty(Token))
                Logon();

            if( Parameters != null )
            {
                // Clears entries left over from an earlier call with the same dictionary, so the
                // Add calls below cannot hit a duplicate key.
                Parameters.Remove("cmd");
                Parameters.Remove("token");
            }

            ASCIIEncoding ascii = new ASCIIEncoding();
            UTF8Encoding encoding = new UTF8Encoding();

            // Create the web request.
            HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(this.URL);
            WebReq.Method = "POST";
            // With no parameters, only cmd and token are sent, URL-encoded.
            if (Parameters == null) // Normal Request
            {
                WebReq.ContentType = "application/x-www-form-urlencoded";
                WebReq.Credentials = CredentialCache.DefaultCredentials;

                string postData = "cmd=" + Command + "&token=" + Token;
                byte[] data = encoding.GetBytes(postData);

                WebReq.ContentLength = data.Length;

                Stream newStream = WebReq.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
            }
            else // Upload Files and stuff
            {
                Parameters.Add("cmd", Command);
                Parameters.Add("token", Token);

                // Random 30-character boundary that separates the multipart sections.
                string boundary = RandomString(30);
                WebReq.AllowWriteStreamBuffering = true;
                WebReq.ContentType = "multipart/form-data; boundary=" + boundary;

                string lf = "\r\n";
                Queue bytes = new Queue();
                List<string> TheseFiles = new List<string>();
                foreach (KeyValuePair<string,string> entry in Parameters)
                {
                    // Compares the first four characters of the key, so File1 and also any other
                    // key starting with File count as attachments, and their values are read as
                    // paths.
                    if (String.Compare(entry.Key, 0, "File", 0, 4) == 0)
                    {
                        TheseFiles.Add( entry.Value );
                    }
                    else
                    {
                        bytes.Enqueue(ascii.GetBytes("--" + boundary + lf));
                        bytes.Enqueue(ascii.GetBytes("Content-Type: text/plain; charset=\"utf-8\"" + lf));
                        bytes.Enqueue(ascii.GetBytes(
                          "Content-Disposition: form-data; name=\"" +
                          entry.Key + "\""  + lf + lf));
                        // Headers are ASCII while each value is UTF-8, matching the charset that
                        // every text part declares.
                        bytes.Enqueue(encoding.GetBytes(entry.Value));
                        bytes.Enqueue(ascii.GetBytes(lf));
                    }
                }
                // Numbers the parts File1, File2 and so on in read order, counting only files that
                // opened. That count is sent as nFileCount.
                int i = 0;
                if (!bIgnoreFiles)
                {
                    foreach (string f in TheseFiles)
                    {
                        try
                        {
                            // A file that cannot be opened is skipped. Only attended runs show a
                            // dialog about it.
                            FileStream stream = new FileStream(f, FileMode.Open, FileAccess.Read);
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                bytes.Enqueue(ascii.GetBytes("--" + boundary + lf));
                                bytes.Enqueue(ascii.GetBytes("Content-Disposition: form-data; name=\""));
                                bytes.Enqueue(ascii.GetBytes("File" + string.Format("{0}", ++i)));
                                bytes.Enqueue(ascii.GetBytes("\"; filename=\""));
                                bytes.Enqueue(ascii.GetBytes(Path.GetFileName(f)));
                                bytes.Enqueue(ascii.GetBytes("\"" + lf));
                                bytes.Enqueue(ascii.GetBytes("Content-Transfer-Encoding: base64" + lf));
                                bytes.Enqueue(ascii.GetBytes("Content-Type: "));
                                // GetMIMEType returns an empty string for an unknown extension,
                                // which leaves the Content-Type header empty.
                                bytes.Enqueue(ascii.GetBytes(GetMIMEType(f)));
                                bytes.Enqueue(ascii.GetBytes(lf + lf));
                                // The whole file is read into memory and queued as one array.
                                bytes.Enqueue(reader.ReadBytes((int)stream.Length));
                            }
                            bytes.Enqueue(ascii.GetBytes(lf));
                        }
                        catch (Exception e)
                        {
                            if (!IsUnattended)
                                System.Windows.Forms.MessageBox.Show("Unable to submit file " + f + " to FogBugz.  Reason:\n" +
                                                                    e.Message,
                                                                    "File open failed",
                                                                    System.Windows.Forms.MessageBoxButtons.OK,
                                                                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                        }
                    }
                }

                // The file count is sent even when it is 0, for example after a retry without
                // attachments.
                bytes.Enqueue(ascii.GetBytes("--" + boundary + lf));
                bytes.Enqueue(ascii.GetBytes("Content-Type: text/plain; charset=\"utf-8\"" + lf));
                bytes.Enqueue(ascii.GetBytes("Content-Disposition: form-data; name=\"nFileCount\"" + lf + lf));
                bytes.Enqueue(encoding.GetBytes(string.Format("{0}", i)));
                bytes.Enqueue(ascii.GetBytes(lf));
                bytes.Enqueue(ascii.GetBytes("--" + boundary + "--"));

                // The content length must equal the bytes written, so it is summed from the same
                // queued arrays before any of them are sent.
                int length = 0;
                foreach (Byte[] b in bytes)
                    length += b.Length;

                WebReq.ContentLength = length;

                Stream newStream = WebReq.GetRequestStream();
                foreach (Byte[] b in bytes)
                    newStream.Write(b, 0, b.Length);
                newStream.Close();
            }

            // A non-success HTTP status makes GetResponse throw, and Submit's handler reports
            // that.
            HttpWebResponse httpWebResponse = (HttpWebResponse)WebReq.GetResponse();

            // Return the response
            StreamReader readStream = new StreamReader(httpWebResponse.GetResponseStream());

            XmlDocument document = new XmlDocument();

            string result = readStream.ReadToEnd();
            httpWebResponse.Close();
            // A reply that is not XML is rethrown with the raw reply text in the message and the
            // parse error as the inner exception.
            try
            {
                document.LoadXml(result);
            }
            catch (Exception e)
            {
                string message = "RunCommand failed to parse the return string from the server: " + Environment.NewLine + result;
                throw new Exception(message, e);
            }

            return document;
        }

        /// <summary>
        /// Runs a search for the test marker query and saves the XML reply in the current working
        /// directory. The ':' and '/' characters in the time and date become '.', so 10:30 becomes
        /// 10.30 and the name stays a valid file name.
        /// </summary>
        private void PrintTestBugs()
        {
            Dictionary<string, string> Parameters = new Dictionary<string, string>();

            string cols = "sCategory";
            cols += ",ixBug";
            cols += ",sLatestTextSummary";
            cols += ",sStatus";
            cols += ",sPersonOpenedBy";
            cols += ",sPriority";
            cols += ",sArea";
            cols += ",sAssignedTo";
            cols += ",sTitle";
            cols += ",sEvent";
            cols += ",sComputer";
            cols += ",sVersion";
            cols += ",sScoutDescription";

            Parameters.Add("cols", cols);
            Parameters.Add("q", "TEST_AUTOMATED_BUGREPORTER");

            XmlDocument document = RunCommand("search", Parameters);

            string filename = "TestBugs (" + DateTime.Now.ToShortTimeString() + " " + DateTime.Now.ToShortDateString() + ").xml";
            filename = filename.Replace('/', '.').Replace(':', '.');
            document.Save(filename);
        }

        /// <summary>
        /// Picks Length characters from the chars alphabet with Random.Next, for use as the
        /// multipart boundary.
        /// </summary>
        private string RandomString(int Length)
        {
            string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXTZabcdefghiklmnopqrstuvwxyz";
            string s = "";

            Random r = new Random();
            for (int i = 0; i < Length; ++i)
            {
                int index = r.Next(0, chars.Length - 1);
                s += chars.Substring(index, 1);
            }

            return s;
        }
        /// <summary>
        /// Scans the subkeys under MIME\Database\Content Type in HKEY_CLASSES_ROOT for one whose
        /// Extension value matches the file's extension, ignoring case, and returns that subkey's
        /// name as the content type. For report.TXT the extension .txt is compared against each
        /// Extension value. With no match the result is an empty string.
        /// </summary>
        private string GetMIMEType(string filepath)
        {
            new System.Security.Permissions.RegistryPermission(
                System.Security.Permissions.RegistryPermissionAccess.Read, @"\\HKEY_CLASSES_ROOT");

            FileInfo fi = new FileInfo(filepath);
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot;
            string retval = "";
            string sExtension = fi.Extension.ToLower();
            Microsoft.Win32.RegistryKey regKeyTypes = regKey.OpenSubKey(@"MIME\Database\Content Type");

            // The first matching subkey wins. Subkeys without an Extension value are skipped.
            foreach (string strKeyName in regKeyTypes.GetSubKeyNames())
            {
                using (Microsoft.Win32.RegistryKey regkeyCheckType = regKey.OpenSubKey(@"MIME\Database\Content Type\" + strKeyName))
                {
                    if (regkeyCheckType.GetValue("Extension") != null)
                    {
                        if (regkeyCheckType.GetValue("Extension").ToString().ToLower() == sExtension)
                        {
                            retval = strKeyName;
                            break;
                        }
                    }
                }
            }
            regKeyTypes.Close();
            return retval;
        }

        /// <summary>
        /// Sends a plain-text mail synchronously. The subject carries the machine name and the
        /// reason, and the body is the event text followed by the callstack. Logon calls it before
        /// throwing.
        /// </summary>
        private void TrackingEmail( string reason )
        {
            System.Net.Mail.SmtpClient Client = new System.Net.Mail.SmtpClient("mail.example");
            System.Net.Mail.MailMessage Message = new System.Net.Mail.MailMessage();
            Message.IsBodyHtml = false;
            Message.To.Add(new System.Net.Mail.MailAddress("\"Crash Desk\" <crashdesk@mail.example>"));
            Message.From = new System.Net.Mail.MailAddress("\"Crash Desk\" <crashdesk@mail.example>");

            Message.Subject = "[Unreported Crash] from " + this.Machine + ": " + reason;
            Message.Body = this.Message;
            Message.Body += "[CALLSTACK]\n";
            Message.Body += this.Callstack;

            Client.Send(Message);
            Message.Dispose();
        }
        #endregion
    }
}
