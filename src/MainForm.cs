/*
 * Scans bus addresses 1 to 9 through one LANDAREN6510 object and shows the result as a tree,
 * either downloading each unit's recorder data into a chosen folder or erasing it. RecDownload and
 * RecErase follow the same steps: clear the tree, call Open(0), add a bus root node, query each
 * address, add a node for a present or absent unit, and call Close in a finally block. The
 * deviceNode field passes the current unit's node from RecDownload to the NewFileEv callback, so
 * each saved file is listed under its unit. The data folder is loaded from settings on
 * construction and saved when the form closes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace BriroLio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Holds Addr as shared state; each scan resets it to 1 before stepping through the
        /// addresses.
        /// </summary>
        private LANDAREN6510 landaren = new LANDAREN6510();
        private string dataFolder = "";
        /// <summary>
        /// Reassigned only when a unit answers, so it stays null until the first unit is found.
        /// </summary>
        private TreeNode deviceNode = null;

        public MainForm()
        {
            InitializeComponent();
            //Obnova naposledy použité cesty
            dataFolder = Properties.Settings.Default.DataFolder;
            //Úvodní adresář pro data (Muj doc)
            if (dataFolder == "") dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The title shows the current data folder; btnFolder_Click rebuilds it the same way.
            this.Text = Application.ProductName + " (" + dataFolder + ")";
        }

        //Download
        private void btnRecDownload_Click(object sender, EventArgs e)
        {
            // The scan runs on the UI thread and calls Application.DoEvents, so the buttons are
            // disabled to stop a second click from starting a nested scan.
            Application.UseWaitCursor = true;
            btnRecDownload.Enabled = false;
            btnRecErase.Enabled = false;
            btnFolder.Enabled = false;
            RecDownload();
            btnRecDownload.Enabled = true;
            btnRecErase.Enabled = true;
            btnFolder.Enabled = true;
            Application.UseWaitCursor = false;
        }

        //Erase
        private void btnRecErase_Click(object sender, EventArgs e)
        {
            // Erasing starts only after the user answers Yes.
            if (MessageBox.Show(this, "Erase all recorded data from device(s)?", "Heating unit recorder erase", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Application.UseWaitCursor = true;
                btnRecDownload.Enabled = false;
                btnRecErase.Enabled = false;
                btnFolder.Enabled = false;
                RecErase();
                btnRecDownload.Enabled = true;
                btnRecErase.Enabled = true;
                btnFolder.Enabled = true;
                Application.UseWaitCursor = false;
            }
        }

        //Precti obsah
        private void RecDownload()
        {
            twRecInfo.Nodes.Clear();
            try{
                // If Open throws DeviceConnectException, the outer catch shows the not-connected
                // message, and finally still calls Close.
                landaren.Open(0);

                //Začneme na adrese 1
                LANDAREN6510.DeviceInfo info;
                TreeNode busNode = twRecInfo.Nodes.Add("BUS1", "485-bus", 0, 0);
                twRecInfo.Refresh();
                landaren.Addr = 1;
                // The loop stops once Addr reaches 10, so exactly nine addresses, 1 through 9, are
                // probed.
                while (landaren.Addr < 10)
                {
                    // A DeviceConnectException for a single address marks that address absent and
                    // moves on, rather than ending the whole scan.
                    try{
                        //Přečti info
                        info = landaren.GetDeviceInfo();
                        // The serial is formatted as eight uppercase hex digits, so a serial of
                        // 255 is shown as 000000FF.
                        deviceNode = busNode.Nodes.Add("ADDR" + landaren.Addr.ToString(), landaren.Addr.ToString() + " - Heating unit SN:" + info.SerialNum.ToString("X8"), 1, 1);
                        twRecInfo.ExpandAll();
                        twRecInfo.Refresh();
                        // Lets the window repaint before the download, which may take a while.
                        Application.DoEvents();

                        //Download data
                        landaren.LoadRecorderData(dataFolder, new LANDAREN6510.RecNewFile(NewFileEv));
                    }catch(LANDAREN6510.DeviceConnectException){
                        //device is NOT present
                        busNode.Nodes.Add("ADDR" + landaren.Addr.ToString(), landaren.Addr.ToString(), 2, 2);
                        twRecInfo.ExpandAll();
                        twRecInfo.Refresh();
                    };

                    //Další adresa
                    landaren.Addr++;
                };
                
            }
            catch(LANDAREN6510.DeviceConnectException){
                //Zařízení není připojeno
                MessageBox.Show(this, "Device not connected!\nConnect heating unit!", "Heating unit downloader", MessageBoxButtons.OK);            
            }
            finally{
                landaren.Close();
            }
        }

        /// <summary>
        /// Passed to LoadRecorderData as a callback. It adds a child node named after the file
        /// without its extension and puts the full path in Tag for the double-click handler.
        /// </summary>
        private void NewFileEv(string fileName)
        {
            if(deviceNode != null){
                TreeNode node = deviceNode.Nodes.Add("FILE", Path.GetFileNameWithoutExtension(fileName), 3, 3);
                node.Tag = fileName;
                twRecInfo.ExpandAll();
                twRecInfo.Refresh();
            }
        }

        //Erase
        private void RecErase()
        {
            twRecInfo.Nodes.Clear();
            try{
                landaren.Open(0);

                //Začneme na adrese 1
                LANDAREN6510.DeviceInfo info;
                TreeNode busNode = twRecInfo.Nodes.Add("BUS1", "485-bus", 0, 0);
                twRecInfo.Refresh();
                landaren.Addr = 1;
                while (landaren.Addr < 10)
                {
                    try{
                        //Info
                        info = landaren.GetDeviceInfo();
                        // The char '#' joined with the address string gives text such as "#3 -
                        // Heating unit SN:...".
                        deviceNode = busNode.Nodes.Add("ADDR" + landaren.Addr.ToString(), '#' + landaren.Addr.ToString() + " - Heating unit SN:" + info.SerialNum.ToString("X8"), 1, 1);
                        twRecInfo.ExpandAll();
                        twRecInfo.Refresh();

                        //Erase
                        landaren.RecorderErase();
                        // Added only when RecorderErase returns without an exception.
                        deviceNode.Nodes.Add("FILE", "Erased", 4, 4);
                        Application.DoEvents();
                    }catch(LANDAREN6510.DeviceConnectException){
                        //Zařízení není připojeno
                        busNode.Nodes.Add("ADDR" + landaren.Addr.ToString(), '#' + landaren.Addr.ToString(), 2, 2);
                        twRecInfo.ExpandAll();
                        twRecInfo.Refresh();
                    };

                    //Další adresa
                    landaren.Addr++;
                };
            }
            catch(LANDAREN6510.DeviceConnectException){
                //Zařízení není připojeno
                MessageBox.Show(this, "Heating unit is not connected!", "Heating unit downloader", MessageBoxButtons.OK);            
            }
            finally{
                landaren.Close();
            }

        }

        //Open data file
        private void twRecInfo_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only file nodes carry a string Tag; bus, unit and "Erased" nodes have none, so
            // double-clicking them does nothing.
            if ((e.Node.Tag is string) && ((e.Node.Tag as string).Length > 0)){
              //Show this file
              Process.Start(e.Node.Tag as string);
            }
        }

        //Select folder for downloaded data
        private void btnFolder_Click(object sender, EventArgs e)
        {
            // The dialog opens at the current folder. If it is cancelled, dataFolder is kept, but
            // the title is refreshed either way.
            dlgFolder.SelectedPath = dataFolder;
            DialogResult dlg = dlgFolder.ShowDialog(this);
            //Save new
            if (dlg == DialogResult.OK)
                dataFolder = dlgFolder.SelectedPath;
            this.Text = Application.ProductName + " (" + dataFolder + ")";
        }

        //Store setting into Settings file
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            //Uložení naposledy použité cesty k adresáři se záznamy
            Properties.Settings.Default.DataFolder = dataFolder;
            // Persists the folder so the constructor can restore it on the next start.
            Properties.Settings.Default.Save();
        }

    }
}
