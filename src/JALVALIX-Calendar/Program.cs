/*
 * Downloads an economic-calendar web page and writes one pipe-separated line per calendar row into
 * a text file in the folder named on the command line. Main creates or empties that file, reopens
 * it for writing, and buffers the whole HTTP response in memory. It then walks the markup by
 * alternating GetNextTag and GetNextCon. The two helpers share the reader's position: a tag read
 * consumes through '>', and a content read stops just before the next '<'. Any setup failure is
 * shown through Debug, after which the process exits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net;

namespace MivoTro 
{
    static class Program 
    {

        /// <summary>
        /// The parsing in Main depends on class names in this page's markup, such as
        /// detail_row_seek, toprow, cal_imp and actual_.
        /// </summary>
        private static string CALENDAR_LINK = "http://www.forexfactory.com/calendar.php";

        /// <summary>
        /// Windows Forms, which Debug uses through MessageBox, expects a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args) 
        {

            bool mutexUnique;
            // The mutex is named after the product name and requested as initially owned.
            // mutexUnique comes back false when another process already holds that name, and Main
            // then returns without doing anything.
            Mutex instanceMutex = new Mutex(true, Application.ProductName, out mutexUnique);


            if (mutexUnique) 
            {
                // Arguments are rejoined with single spaces, so a folder path split on spaces is
                // restored: "C:\My" and "Files" become "C:\My Files ".
                string Arguments = "";

                for (int i = 0; i < args.Length; i++)
                    Arguments += args[i] + " ";

                // With no arguments, or only whitespace, the process exits without creating any
                // file.
                if (Arguments.Trim() == "")
                    Environment.Exit(0);
                
                // The trailing space is dropped before the file name is appended, so "C:\My Files
                // " becomes "C:\My Files/JALVALIX-Calendar-RawData.txt".
                Arguments = Arguments.TrimEnd() + "/JALVALIX-Calendar-RawData.txt";

                FileStream oFile = null;

                // Either branch leaves an empty file on disk: CreateNew makes a new one, and
                // Truncate clears an existing one.
                if (!File.Exists(Arguments.Trim()))
                {
                    try
                    {
                        oFile = new FileStream(Arguments.Trim(), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        oFile.Close();
                    }
                    catch (Exception Ex)
                    {
                        Debug("Could not create File! - Error : " + Ex.ToString());
                        Environment.Exit(0);
                    }
                }
                else
                {
                    try
                    {
                        oFile = new FileStream(Arguments.Trim(), FileMode.Truncate, FileAccess.Write, FileShare.Read);
                        oFile.Close();
                    }
                    catch (Exception Ex)
                    {
                        Debug("Could not open File! - Error : " + Ex.ToString());
                        Environment.Exit(0);
                    }
                }

                try
                {
                    // The file is reopened at position 0 for the actual output. FileShare.Read
                    // lets other processes read it while this one writes.
                    oFile = new FileStream(Arguments.Trim(), FileMode.Open, FileAccess.Write, FileShare.Read);
                }
                catch (Exception Ex)
                {
                    Debug("Could not write to File! - Error : " + Ex.ToString());
                    Environment.Exit(0);
                }

                StreamWriter oWriter = new StreamWriter(oFile);

                WebRequest request = null;
                WebResponse response = null;
                Stream dataStream = null;

                try
                {
                    request = WebRequest.Create(CALENDAR_LINK);
                    response = request.GetResponse();
                    // The whole response is copied into memory, and Position is reset to 0 so the
                    // reader starts at the first byte.
                    dataStream = new MemoryStream();
                    response.GetResponseStream().CopyTo(dataStream);
                    dataStream.Position = 0;
                }
                catch (Exception Ex)
                {
                    Debug("Could not connect to server! - Error : " + Ex.ToString());
                    Environment.Exit(0);
                }

                StreamReader oReader = new StreamReader(dataStream);

                // iDay starts at -1 so the first toprow raises it to 0. iDay, sCurrDay and sDate
                // carry over to later rows of the same day, which have no toprow.
                int iDay = -1;
                string sTag = "";
                string sContent = "";
                string sCurrDay = "";
                string sDate = "";

                while (oReader.Peek() >= 0 && !sTag.Contains("detail_row_seek"))
                    sTag = GetNextTag(oReader);

                // The loop stops at the end of the data, at a closing tbody tag, or once sCurrDay
                // is Saturday. The Saturday check runs only at the next pass, so the first
                // Saturday row is still written.
                while (oReader.Peek() >= 0 && !sTag.Contains("/tbody>") && sCurrDay != "Saturday")
                {
                    while (oReader.Peek() >= 0 && !sTag.Contains("detail_row_seek"))
                        sTag = GetNextTag(oReader);

                    if (sTag.Contains("detail_row_seek"))
                    {
                        sTag = GetNextTag(oReader);
                        // toprow marks the first row of a new day, which holds the day name and
                        // the date.
                        if (sTag.Contains("toprow"))
                        {
                            iDay++;
                            while (oReader.Peek() >= 0 && !sTag.Contains("div"))
                                sTag = GetNextTag(oReader);
                            // The text after the div is the short day name, for example "Mon",
                            // which GetFullDay turns into "Monday".
                            sContent = GetNextCon(oReader);
                            sCurrDay = GetFullDay(sContent);

                            while (oReader.Peek() >= 0 && !sTag.Contains("/div"))
                                sTag = GetNextTag(oReader);

                            sContent = GetNextCon(oReader);
                            // For example, "Jan 5" with "Monday" gives "Monday January 5".
                            sDate = GetFullDate(sContent, sCurrDay);
                        }

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span"))
                            sTag = GetNextTag(oReader);

                        // When the span is followed directly by another tag, that tag is skipped
                        // so the text inside the nested element is read.
                        if (oReader.Peek() == '<')
                            sTag = GetNextTag(oReader);

                        sContent = GetNextCon(oReader);

                        // Starts the output line with the day index, the date and this row's first
                        // span text.
                        if (sContent != "")
                            oWriter.Write(iDay.ToString() + "|" + sDate + "|" + sContent + "|");

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span"))
                            sTag = GetNextTag(oReader);

                        sContent = GetNextCon(oReader);

                        oWriter.Write(sContent + "|");

                        sTag = GetNextTag(oReader);
                        // The row's impact is read from the class of the first tag containing
                        // cal_imp; a tag matching none of the three levels gives NA.
                        while (oReader.Peek() >= 0 && !sTag.Contains("cal_imp"))
                            sTag = GetNextTag(oReader);

                        string sImp = "NA";

                        if (sTag.Contains("cal_imp_high"))
                            sImp = "HIGH";
                        else if (sTag.Contains("cal_imp_medium"))
                            sImp = "MEDIUM";
                        else if (sTag.Contains("cal_imp_low"))
                            sImp = "LOW";

                        oWriter.Write(sImp + "|");

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<div"))
                            sTag = GetNextTag(oReader);
                        sContent = GetNextCon(oReader);

                        // Only the &amp; entity is decoded; other entities pass through unchanged.
                        if (sContent.Contains("&amp;"))
                            sContent = sContent.Replace("&amp;", "&");

                        if (sContent == "")
                            sContent = "NA";

                        oWriter.Write(sContent + "|");

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span"))
                            sTag = GetNextTag(oReader);

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span") && !sTag.Contains("actual_"))
                            sTag = GetNextTag(oReader);

                        // If a tag containing actual_ comes before the next span, NA is written
                        // for both the colour and the value, and two more tags are consumed.
                        if (sTag.Contains("actual_"))
                        {
                            sTag = GetNextTag(oReader);
                            oWriter.Write("NA|NA|");
                            sTag = GetNextTag(oReader);
                        }
                        else
                        {
                            // Otherwise the span's class sets the colour ("worse" gives Red,
                            // "better" gives Green), followed by the span's text.
                            if (sTag.Contains("worse"))
                                oWriter.Write("Red|");
                            else if (sTag.Contains("better"))
                                oWriter.Write("Green|");
                            else
                                oWriter.Write("NA|");

                            sContent = GetNextCon(oReader);
                            oWriter.Write(sContent + "|");
                        }

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span"))
                            sTag = GetNextTag(oReader);

                        sContent = GetNextCon(oReader);

                        oWriter.Write(sContent + "|");

                        sTag = GetNextTag(oReader);

                        while (oReader.Peek() >= 0 && !sTag.Contains("<span"))
                            sTag = GetNextTag(oReader);

                        string sChange = "NA";
                        string sExtra = "NA";

                        // The class of the next span marks a change as Red or Green; sChange stays
                        // NA when neither word is present.
                        if (sTag.Contains("worse"))
                            sChange = "Red";
                        else if (sTag.Contains("better"))
                            sChange = "Green";

                        oWriter.Write(sChange + "|");

                        sTag = GetNextTag(oReader);

                        if (sChange != "NA")
                        {
                            while (oReader.Peek() >= 0 && !sTag.Contains("<div"))
                                sTag = GetNextTag(oReader);

                            // Only for marked rows, the title attribute is cut out by removing the
                            // fixed prefix, every '>' and the outer quotes. For example, <div
                            // class="smallfont" title="Revised from 1.2%"> becomes Revised from
                            // 1.2%.
                            sExtra = sTag.Replace("<div class=\"smallfont\" title=", "").Replace(">", "").TrimStart('"').TrimEnd('"');
                        }

                        sContent = GetNextCon(oReader);

                        oWriter.Write(sContent + "|" + sExtra + "|");

                        // A row that reaches this point has twelve fields, each followed by '|',
                        // and ends with a bare "\n".
                        oWriter.Write("\n");
                    }
                }
                    
                oReader.Close();
                // Closing the writer flushes its buffered text into the file.
                oWriter.Close();

                oFile.Close();
            }
        }


        /// <summary>
        /// Skips any text up to '&lt;', then collects characters until the result contains '&gt;'.
        /// It returns the whole tag, for example &lt;span class="x"&gt;. At the end of the data it
        /// returns whatever was collected, possibly "", so the callers' Contains checks fail and
        /// their Peek guards end their loops.
        /// </summary>
        static string GetNextTag(StreamReader Stream)
        {
            string sTag = "";

            while(Stream.Peek() != '<' && Stream.Peek() >= 0)
                Stream.Read();

            while (!sTag.Contains(">"))
            {
                int iChar = Stream.Read();
                if (iChar < 0)
                    break;
                sTag += (char)iChar;
            }
            return sTag;
        }

        /// <summary>
        /// Reads up to, but not including, the next '&lt;'. Empty or whitespace-only text becomes
        /// "NA"; any other text is returned untrimmed.
        /// </summary>
        static string GetNextCon(StreamReader Stream)
        {
            string sContent = "";

            while (Stream.Peek() != '<' && Stream.Peek() >= 0)
            {
                int iChar = Stream.Read();

                sContent += (char)iChar;
            }

            if (sContent.Trim() == "")
                return "NA";

            return sContent;
        }

        /// <summary>
        /// Matches three-letter day names in any case; anything else is returned unchanged.
        /// </summary>
        static string GetFullDay(string sDay)
        {
            if (sDay.ToLower() == "sun")
                return "Sunday";
            if (sDay.ToLower() == "mon")
                return "Monday";
            if (sDay.ToLower() == "tue")
                return "Tuesday";
            if (sDay.ToLower() == "wed")
                return "Wednesday";
            if (sDay.ToLower() == "thu")
                return "Thursday";
            if (sDay.ToLower() == "fri")
                return "Friday";
            if (sDay.ToLower() == "sat")
                return "Saturday";

            return sDay;
        }

        /// <summary>
        /// The first month abbreviation found in the lowercased date is replaced by " " plus the
        /// full name. When no month matches, only the day name is returned.
        /// </summary>
        static string GetFullDate(string sDate, string sDay)
        {
            sDate = sDate.ToLower().Trim();

            string sMonth = "";

            if (sDate.Contains("jan"))
                sMonth = sDate.Replace("jan", " January");
            else if (sDate.Contains("feb"))
                sMonth = sDate.Replace("feb", " February");
            else if (sDate.Contains("mar"))
                sMonth = sDate.Replace("mar", " March");
            else if (sDate.Contains("apr"))
                sMonth = sDate.Replace("apr", " April");
            else if (sDate.Contains("may"))
                sMonth = sDate.Replace("may", " May");
            else if (sDate.Contains("jun"))
                sMonth = sDate.Replace("jun", " June");
            else if (sDate.Contains("jul"))
                sMonth = sDate.Replace("jul", " July");
            else if (sDate.Contains("aug"))
                sMonth = sDate.Replace("aug", " August");
            else if (sDate.Contains("sep"))
                sMonth = sDate.Replace("sep", " September");
            else if (sDate.Contains("oct"))
                sMonth = sDate.Replace("oct", " October");
            else if (sDate.Contains("nov"))
                sMonth = sDate.Replace("nov", " November");
            else if (sDate.Contains("dec"))
                sMonth = sDate.Replace("dec", " December");
            
            return sDay + sMonth;
        }

        /// <summary>
        /// Shows a modal message box; each caller exits right after it closes.
        /// </summary>
        static void Debug(string Msg)
        {
            MessageBox.Show(Msg, "JALVALIX - Economic Calendar", MessageBoxButtons.OK);
        }
    }
}
