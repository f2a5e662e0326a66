/*
 * Helpers for the tests: they resolve sample files, flatten layout rows to text, find the page
 * images of a MainForm, and dismiss message boxes that would otherwise block a test. The message
 * box helper uses a Windows Forms timer, which only ticks while a message loop runs, such as the
 * modal loop of an open box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;
using XReViewer;

namespace XReViewer.Tests
{
    internal static class TestSupport
    {
        public static string DataFile(string cName)
        {
            // Samples sit in a data folder beside the test assembly, whatever the working
            // directory is.
            return Path.Combine(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location), "data", cName);
        }

        /// <summary>
        /// All text the rows put on the pages, one entry per caption, "label: value" or cell.
        /// </summary>
        public static List<string> PageTexts(List<Row> oRows)
        {
            List<string> loTexts = new List<string>();
            foreach (Row loRow in oRows)
            {
                // One row can add up to three entries: its caption, its label and value, and its
                // cells, in that order.
                if (loRow.Caption != null) loTexts.Add(loRow.Caption);
                if (loRow.Kind == RowKind.FieldRow) loTexts.Add(loRow.Label + ": " + loRow.Value);
                if (loRow.Cells != null) loTexts.AddRange(loRow.Cells);
            }
            return loTexts;
        }

        public static List<PictureBox> Pages(MainForm oForm)
        {
            List<PictureBox> loPages = new List<PictureBox>();
            foreach (Control loControl in oForm.Controls)
            {
                // Only Panels placed directly on the form are searched, and every control inside
                // them is taken to be a page PictureBox; any other child makes the cast throw.
                if (loControl is Panel)
                {
                    foreach (Control loPage in loControl.Controls) loPages.Add((PictureBox)loPage);
                }
            }
            return loPages;
        }

        /// <summary>
        /// Runs the action while a timer closes the first message box that opens, and returns the
        /// number of boxes that were closed.
        /// </summary>
        public static int CloseMessageBoxesDuring(Form oOwner, Action oAction)
        {
            int nClosed = 0;
            using (System.Windows.Forms.Timer loTimer = new System.Windows.Forms.Timer())
            {
                loTimer.Interval = 200;
                loTimer.Tick += delegate
                {
                    foreach (Form loForm in Application.OpenForms)
                    {
                        // Closes the first visible form other than the owner and stops for this
                        // tick, so several boxes are closed one per tick, 200 ms apart.
                        if (loForm != oOwner && loForm.Visible)
                        {
                            nClosed++;
                            loForm.Close();
                            return;
                        }
                    }
                };
                loTimer.Start();
                oAction();
            }
            return nClosed;
        }
    }
}
