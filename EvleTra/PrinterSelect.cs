/*
 * A modal dialog listing the given printer names. On OK it records the highlighted name in
 * SelectedPrinter for the caller to read after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EvleTra {
    public partial class PrinterSelect : Form {

        public string SelectedPrinter { get; private set; }

        private readonly List<string> _printers;

        public PrinterSelect(List<string> printers) {

            _printers = printers;
            InitializeComponent();

            // populate
            PopulatePrinterList();
        }

        private void PopulatePrinterList() {
            printerList.Items.AddRange(_printers.ToArray());
        }

        private void OK_Click(object sender, EventArgs e) {
            // If no item is highlighted, this yields empty text, which PrintTest then rejects.
            SelectedPrinter = printerList.GetItemText(printerList.SelectedItem);

            // close the window
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Cancel_Click(object sender, EventArgs e) {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
