/*
 * Runs an external program once per slot, passing that slot's argument text, and shows its output
 * and an OK or FAIL verdict in the slot's row. Serial port names are gathered at load and shared
 * by every slot. Cfg is read from a JSON file beside the executable on load and written back on
 * close. InitPort resizes the slot list, and StartTask launches each run on a background task.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace WpfTest;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public ObservableCollection<string> lsPorts = new ObservableCollection<string>();

    private DownloadConfig Cfg = new DownloadConfig();

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // The path box is only copied into Cfg here, so edits made during the session are saved on
        // close.
        Cfg.AppPath = txtAppPath.Text;
        AppConfig(FileAccess.Write);
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The collection is created with the field, so the port list is filled once.
        if (lsPorts?.Count == 0)
        {
            string[] ls = SerialPort.GetPortNames();
            foreach (string item in ls)
            {
                lsPorts.Add(item);
            }
        }

        AppConfig(FileAccess.Read);
        txbPortCount.Text = Cfg.PortCount.ToString();
        txtAppPath.Text = Cfg.AppPath;



    }

    private void InitPort(int portcount)
    {

        // List<T> raises no change notice, so the source is detached here and reattached at the
        // end to make the list view show the resized list.
        lsvPrm.ItemsSource = null;
        int tempCount;
        if (int.TryParse(txbPortCount.Text, out tempCount))
        {
            Cfg.PortCount = tempCount;
        }

        // Shrinking keeps the first slots: with 16 slots and portcount 4, RemoveRange(4, 12) drops
        // slots 5 to 16. Growing to 20 adds slots 17 to 20 with empty parameters, and existing
        // slots keep their text.
        if (portcount < Cfg.lsParm.Count)
        {
            Cfg.lsParm.RemoveRange(portcount, Cfg.lsParm.Count - portcount);
        }
        else
        {
            for (int i = Cfg.lsParm.Count; i < portcount; i++)
            {
                DownloadParameter item = new DownloadParameter()
                {
                    Number = i + 1,
                    Parameter = string.Empty,
                    PortNames = lsPorts
                };
                Cfg.lsParm.Add(item);
            }
        }


        lsvPrm.ItemsSource = Cfg.lsParm;
    }

    private void btnSetPort_Click(object sender, RoutedEventArgs e)
    {
        int tempCount = 0;
        if (int.TryParse(txbPortCount.Text, out tempCount))
        {
            InitPort(tempCount);
        }
    }

    private void btnStart_Click(object sender, RoutedEventArgs e)
    {
        string app = txtAppPath.Text;
        // Every slot gets its own task, so all runs proceed at once; StartTask skips slots with no
        // parameter.
        foreach (var item in Cfg.lsParm)
        {
            StartTask(app, item);
        }
    }

    private void btnGo_Click(object sender, RoutedEventArgs e)
    {
        string app = txtAppPath.Text;
        Button? btn = sender as Button;
        if (btn is null) return;
        // The clicked button's DataContext is its row's slot object.
        DownloadParameter?  prm = btn.DataContext as DownloadParameter;
        if (prm is null) return;
        StartTask(app, prm);



    }

    private void StartTask(string app, DownloadParameter prm)
    {
        // A missing program or empty argument returns without touching the row's Status or Result.
        if (!File.Exists(app))
        {
            return;
        }
        if (string.IsNullOrEmpty(prm.Parameter))
        {
            return;
        }



        prm.Result = "";
        prm.Status = ">>>";
        // Runs off the UI thread; ReadToEnd waits until the program closes its output, and the
        // verdict is OK only if that output contains "SUCCESS", case-sensitive. A program that
        // can't be started or read gives its error as Status and FAIL.
        Task task = new Task(() =>
        {
            using Process pro = new Process();
            pro.StartInfo.WorkingDirectory = Path.GetDirectoryName(app);
            pro.StartInfo.FileName = app;
            pro.StartInfo.Arguments = prm.Parameter;
            pro.StartInfo.UseShellExecute = false;
            pro.StartInfo.RedirectStandardOutput = true;
            pro.StartInfo.CreateNoWindow = true;
            pro.Start();
            prm.Status = pro.StandardOutput.ReadToEnd();
            prm.Result = prm.Status.Contains("SUCCESS") ? "OK" : "FAIL";
            // Output is read to the end before waiting, so the program cannot stall on a full
            // output pipe.
            pro.WaitForExit();
        });

        // Attached before Start and run only on a fault, it unwraps the task's AggregateException
        // to the exception thrown inside.
        task.ContinueWith(t => { prm.Status = t.Exception!.InnerException!.Message; prm.Result = "FAIL"; }, TaskContinuationOptions.OnlyOnFaulted);
        task.Start();
    }

    private void AppConfig(FileAccess access)
    {

        string strPath = AppDomain.CurrentDomain.BaseDirectory + "WpfTest.cfg";
        if (access == FileAccess.Write)
        {
            try
            {
                // Each slot's PortNames list is saved too.
                string text = JsonSerializer.Serialize(Cfg);
                File.WriteAllText(strPath, text, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }
        // Without a saved file Cfg keeps its defaults: a count of 16 and no slots.
        if (access == FileAccess.Read && File.Exists(strPath))
        {
            try
            {
                DownloadConfig? temp = JsonSerializer.Deserialize<DownloadConfig>(File.ReadAllText(strPath, Encoding.UTF8));
                if (temp is not null)
                {
                    Cfg = temp;
                    // The saved port lists are stale: every slot shows the live one.
                    foreach (var item in Cfg.lsParm) item.PortNames = lsPorts;
                    lsvPrm.ItemsSource = Cfg.lsParm;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

    }


}
