/*
 * Drives the main window's private handlers by reflection against units written as bus files, then
 * checks the CSV files written, the texts of the bus tree and the saved destination folder.
 * NewForm stores the folder setting before the form is built, since its title already shows that
 * folder; Call then invokes a handler and BusNodes reads the tree. Two tests skip the form and
 * talk to LANDAREN6510 directly, to check how it reports a missing adapter and a device's error
 * answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BriroLio.Tests
{
    // The jobs of the main window, over LANDAREN6510 over the FTD2XX_NET stand-in
    public class MainFormTests : BusTest
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private MainForm NewForm(string dataFolder)
        {
            Properties.Settings.Default.DataFolder = dataFolder;
            return new MainForm();
        }

        private static void Call(MainForm form, string handler)
        {
            MethodInfo method = typeof(MainForm).GetMethod(handler, Private);
            // Handlers with parameters are event handlers and get a null sender and
            // EventArgs.Empty; parameterless ones such as RecErase get no arguments.
            method.Invoke(form, method.GetParameters().Length == 0 ? null : new object[] { null, EventArgs.Empty });
        }

        private static TreeNodeCollection BusNodes(MainForm form)
        {
            TreeView tree = (TreeView)typeof(MainForm).GetField("twRecInfo", Private).GetValue(form);
            // The only root node stands for the bus; its children are one node per address.
            Assert.Equal("485-bus", tree.Nodes[0].Text);
            return tree.Nodes[0].Nodes;
        }

        [Fact]
        public void StartShowsThePersonalFolderWhenNoneIsSaved()
        {
            using (MainForm form = NewForm(""))
                Assert.Equal("BriroLio (" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + ")", form.Text);
        }

        [Fact]
        public void DownloadWritesOneCsvFilePerRecording()
        {
            // Address 1, serial 0001E240 in hex. Values are tenths, so 1000 shows as 100.0; the
            // top four bits of Volt hold the state (0x2000 gives MAN) and those of Curr the alarms
            // (0x1000 gives ALB), leaving 2300 and 105 as 230.0 and 10.5.
            Unit("1-0001E240",
                Page(1, 0, 1, 1000, 985, 0x2000 | 2300, 0x1000 | 105),
                Page(2, 0, 2, 800, 790, 2290, 100, 805, 0x5000, 0x2000));
            using (MainForm form = NewForm(Data))
            {
                Call(form, "btnRecDownload_Click");

                string[] files = CsvFiles;
                Assert.Equal(2, files.Length);
                string[] first = File.ReadAllLines(files[0]);
                Assert.StartsWith("#1-0001 ", Path.GetFileName(files[0]));
                Assert.Equal("Date;Time;SP;PV;Volt;Curr;Flags", first[0]);
                Assert.EndsWith(";100.0;98.5;230.0;10.5;MAN ALB", first[1]);
                string[] second = File.ReadAllLines(files[1]);
                Assert.Equal("Date;Time;SP;PV1;Volt1;Curr1;Flags1;PV2;Volt2;Curr2;Flags2", second[0]);
                // On channel 2, Volt 0x5000 is state 5 (OVT) with value 0 and Curr 0x2000 is alarm
                // ALHL with value 0.
                Assert.EndsWith(";80.0;79.0;229.0;10.0;OFF;80.5;0.0;0.0;OVT ALHL", second[1]);

                TreeNodeCollection bus = BusNodes(form);
                Assert.Equal("1 - Heating unit SN:0001E240", bus[0].Text);
                // Each recording node's Tag holds the path of its CSV file.
                Assert.Equal(files, bus[0].Nodes.Cast<TreeNode>().Select(n => (string)n.Tag).OrderBy(f => f));
                // Addresses 2 to 9 have no unit file, yet each still gets a node showing just its
                // number.
                Assert.Equal(new[] { "2", "3", "4", "5", "6", "7", "8", "9" }, bus.Cast<TreeNode>().Skip(1).Select(n => n.Text));
            }
        }

        [Fact]
        public void DownloadWithoutAdapterIsNotConnected()
        {
            Environment.SetEnvironmentVariable("FTDI_BUS", null);
            Assert.Throws<LANDAREN6510.DeviceConnectException>(() => new LANDAREN6510().Open(0));
        }

        [Fact]
        public void EraseEmptiesEveryUnit()
        {
            Unit("1-0001E240", Page(1, 0, 1, 1000, 985, 2300, 105));
            Unit("3-0000BEEF", Page(4, 0, 1, 1000, 985, 2300, 105));
            using (MainForm form = NewForm(Data))
            {
                Call(form, "RecErase");

                TreeNodeCollection bus = BusNodes(form);
                // After erasing, a found unit's text gains a leading # and an Erased child;
                // address 2, with no unit, shows as #2.
                Assert.Equal("#1 - Heating unit SN:0001E240", bus[0].Text);
                Assert.Equal("Erased", bus[0].Nodes[0].Text);
                Assert.Equal("Erased", bus[2].Nodes[0].Text);
                Assert.Equal("#2", bus[1].Text);

                // Erasing emptied both recorder files, so page 0 now answers NoneData and no CSV
                // is written.
                Call(form, "btnRecDownload_Click");
                Assert.Empty(CsvFiles);
            }
        }

        [Fact]
        public void ClosingKeepsTheDestinationFolderForTheNextStart()
        {
            using (MainForm form = NewForm(""))
            {
                // Sets the private folder field directly, so closing has a folder to store.
                typeof(MainForm).GetField("dataFolder", Private).SetValue(form, Data);
                form.Show();
                form.Close();
            }
            Properties.Settings.Default.DataFolder = "";
            // Reload drops the in-memory empty value and rereads the stored settings, so the new
            // form's title proves that closing saved Data.
            Properties.Settings.Default.Reload();
            using (MainForm form = new MainForm())
                Assert.Equal("BriroLio (" + Data + ")", form.Text);
        }

        [Fact]
        public void ParametersAreWrittenAndReadBack()
        {
            Unit("1-0001E240");
            LANDAREN6510 unit = new LANDAREN6510();
            unit.Open(0);
            try
            {
                unit.WrParam(LANDAREN6510.ParamID.RecSample, 30);
                Assert.Equal(30, unit.RdParam(LANDAREN6510.ParamID.RecSample));

                byte[] rx;
                LANDAREN6510.DeviceException error = Assert.Throws<LANDAREN6510.DeviceException>(
                    () => unit.TransmitAndReceive(LANDAREN6510.FuncID.ProgRead, null, 0, out rx, 0));
                Assert.Equal(LANDAREN6510.DeviceError.Func, error.ErrNo);
            }
            finally
            {
                unit.Close();
            }
        }
    }
}
