using System;
using System.Text;
using Print1;

namespace ColumbiaToolbox
{
    /// <summary>
    /// builds a PJL print job of a calibration pattern for one media type. Pages are braille-ASCII
    /// text, front and back; '=' is a full cell.
    /// </summary>
    public class MediaPage
    {
        const int CELLS = 40;      /* cells a line */
        const int LINES = 25;      /* lines a page */

        public int mediaType;
        int left;
        int top;

        /// <summary>
        /// left and top place the pattern on the page, in braille cells.
        /// </summary>
        public MediaPage(int left, int top)
        {
            this.left = left;
            this.top = top;
        }

        /// <summary>
        /// pattern 3 is the interpoint calibration page, pattern 4 its verify page.
        /// </summary>
        public byte[] GetPrintJob(int pattern)
        {
            StringBuilder job = new StringBuilder();
            job.Append("\x1B%-12345X@PJL JOB\r\n");
            job.Append("@PJL SET MEDIATYPE=" + mediaType + "\r\n");
            if (pattern == 3)
            {   /* rows of cells on every other line; the back's rows fall between the front's */
                job.Append(Page("= ", 0)).Append(Page("= ", 1));
            }
            else if (pattern == 4)
            {   /* every other cell on every line; the back's cells fall between the front's */
                job.Append(Page("= ", 2)).Append(Page(" =", 2));
            }
            job.Append("@PJL EOJ\r\n\x1B%-12345X");
            return Encoding.ASCII.GetBytes(job.ToString());
        }

        /* one page: cell pair repeated across the line, on lines where (line % 2 == phase), every line for phase 2 */
        string Page(string cells, int phase)
        {
            StringBuilder page = new StringBuilder();
            for (int line = 0; line < LINES; line++)
            {
                if (line >= top && (phase == 2 || (line - top) % 2 == phase))
                {
                    page.Append(new string(' ', left));
                    for (int cell = left; cell + 1 < CELLS; cell += 2)
                    {
                        page.Append(cells);
                    }
                }
                page.Append("\r\n");
            }
            return page.Append('\f').ToString();
        }
    }

    /// <summary>
    /// hands a calibration job to the printer.
    /// </summary>
    public static class MediaPageCalibrator
    {
        public static int SendBufferToViewer(string szPrinterName, byte[] bytes)
        {
            return RawPrinterHelper.SendBytesToPrinter(szPrinterName, bytes);
        }
    }
}
