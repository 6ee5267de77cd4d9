// Stand-in for the ForexFactory calendar page (http://www.forexfactory.com/calendar.php),
// which can't be reached here. It renders the week's page from an events file and answers
// on 127.0.0.1, whatever host the request names, so that a program sent through
// http_proxy=http://127.0.0.1:PORT gets it. Like a server that streams the page, it sends it
// a table row at a time, pausing between rows.
// Usage: CalendarPage PORT EVENTS_FILE
// Events file: one event a line, day|date|time|currency|impact|title|actual|better/worse/empty
// for the actual|forecast|previous|better/worse/empty for a revised previous|revised from
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ForexFactory
{
    /// <summary>
    /// Serves one connection at a time: it reads the request line, skips headers up to the blank
    /// line, and answers a GET whose path ends in calendar.php with a table built from the events
    /// file, which it rereads on every request; any other request gets an empty 404. Render marks
    /// the first row of each day as toprow and shows the date only there, and an event with no
    /// actual gets an empty span numbered by its row.
    /// </summary>
    public static class CalendarPage
    {
        public static void Main(string[] args)
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            oListener.Start();

            while (true)
            {
                using (TcpClient oClient = oListener.AcceptTcpClient())
                using (NetworkStream oStream = oClient.GetStream())
                {
                    StreamReader oReader = new StreamReader(oStream, Encoding.ASCII);
                    string[] sRequest = (oReader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(oReader.ReadLine())) { }

                    string sStatus = "404 Not Found";
                    string sBody = "";
                    if (sRequest.Length > 1 && sRequest[0] == "GET" && sRequest[1].EndsWith("calendar.php"))
                    {
                        sStatus = "200 OK";
                        sBody = Render(File.ReadAllLines(args[1]));
                    }

                    byte[] bBody = Encoding.UTF8.GetBytes(sBody);
                    byte[] bHead = Encoding.ASCII.GetBytes("HTTP/1.1 " + sStatus + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                        + bBody.Length + "\r\nConnection: close\r\n\r\n");
                    oStream.Write(bHead, 0, bHead.Length);
                    try
                    {
                        foreach (string sPart in Regex.Split(sBody, "(?<=</tr>)"))
                        {
                            byte[] bPart = Encoding.UTF8.GetBytes(sPart);
                            oStream.Write(bPart, 0, bPart.Length);
                            Thread.Sleep(100);
                        }
                    }
                    catch (IOException)
                    {
                        // the client hung up before the whole page; serve the next one
                    }
                }
            }
        }

        static string Render(string[] sLines)
        {
            StringBuilder oPage = new StringBuilder("<html><body><table><tbody>");
            string sLastDay = "";
            int iRow = 0;

            foreach (string sLine in sLines)
            {
                string[] sFields = sLine.Split('|');
                iRow++;
                string sTopRow = sFields[0] != sLastDay ? " toprow" : "";
                sLastDay = sFields[0];

                string sImp = sFields[4].ToLower();
                string sImpact = sImp == "high" || sImp == "medium" || sImp == "low"
                    ? "cal_imp_" + sImp + "\" title=\"" + char.ToUpper(sImp[0]) + sImp.Substring(1) + " Impact Expected"
                    : "cal_imp_none\" title=\"Non-Economic";

                string sActual = sFields[6] == "" ? "<span class=\"actual_" + iRow + "\"></span>"
                    : "<span class=\"" + (sFields[7] == "" ? "smallfont" : sFields[7]) + "\">" + sFields[6] + "</span>";

                string sPrevious = sFields[10] == "" ? "<span class=\"smallfont\"><b>" + sFields[9] + "</b></span>"
                    : "<span class=\"revised " + sFields[10] + "\"><div class=\"smallfont\" title=\"Revised from " + sFields[11] + "\">" + sFields[9] + "</div></span>";

                oPage.Append("<tr class=\"calendar_row\" id=\"detail_row_seek_" + iRow + "\">");
                oPage.Append(sTopRow != "" ? "<td class=\"date toprow\"><div class=\"smallfont\">" + sFields[0] + "</div>" + sFields[1] + "</td>" : "<td class=\"date\"></td>");
                oPage.Append("<td class=\"time" + sTopRow + "\"><span class=\"smallfont\">" + sFields[2] + "</span></td>");
                oPage.Append("<td class=\"currency" + sTopRow + "\"><span class=\"smallfont\">" + sFields[3] + "</span></td>");
                oPage.Append("<td class=\"impact" + sTopRow + "\"><span class=\"" + sImpact + "\"></span></td>");
                oPage.Append("<td class=\"event" + sTopRow + "\"><div class=\"smallfont\">" + sFields[5].Replace("&", "&amp;") + "</div></td>");
                oPage.Append("<td class=\"detail" + sTopRow + "\"><span class=\"smallfont\"></span></td>");
                oPage.Append("<td class=\"actual" + sTopRow + "\">" + sActual + "</td>");
                oPage.Append("<td class=\"forecast" + sTopRow + "\"><span class=\"smallfont\">" + sFields[8] + "</span></td>");
                oPage.Append("<td class=\"previous" + sTopRow + "\">" + sPrevious + "</td></tr>");
            }

            return oPage.Append("</tbody></table></body></html>").ToString();
        }
    }
}
