/*
 * Configures two kinds of serial-connected Bluetooth adapter from a WPF window, talking to each
 * over a COM port. DeviceSelection sets deviceType from the combo box, and that value chooses the
 * protocol at every later step, on both the UI thread and the worker thread. Each button handler
 * checks the form, builds a task object and starts one BackgroundWorker kept in m_worker. The
 * worker opens the port, sends commands through WriteToPort, which paces them per device type, and
 * reads reply lines until a timeout or 100 lines. The completion handlers fill the form or show
 * messages, then set m_worker to null and refresh the controls. A successful write or reset chains
 * into ReadFields, whose onSuccess callback shows the success message only after the adapter has
 * been read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using System.Windows;

using System.Text;

namespace Veldator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returned through e.Result by WriterWorkerJob. Success turns true only after every queued
        /// command has been written without an exception, and writeTask carries NewBtSpeed back to
        /// WriteCompleted.
        /// </summary>
        public class WriteWorkerResult
        {
            public bool Success = false;
            public WriteWorkerTask writeTask = null;
        }
        /// <summary>
        /// Assigned as args.Result at the very start of the reset job, so Success stays false when
        /// deviceType is notSet and the completion lambda then starts no follow-up read.
        /// </summary>
        public class ResetWorkerResult
        {
            public bool Success = false;
            public ResetWorkerTask ResetTask = null;
        }
        /// <summary>
        /// Speeds are probed in list order and the first one that yields a result ends the search.
        /// ReadCompleted calls onSuccess only after it has filled the form, which lets a write or
        /// reset show its message only once the read-back has worked.
        /// </summary>
        public class ReadWorkerTask
        {
            public String PortName = "";
            public List<int> Speeds = new List<int>();
            public Action onSuccess;
        }
        /// <summary>
        /// WriterWorkerJob sends commands in list order at Speed. After success WriteCompleted
        /// copies NewBtSpeed into the COM speed box, so the verifying read runs at the adapter's
        /// new rate.
        /// </summary>
        public class WriteWorkerTask
        {
            public String PortName = "";
            public int Speed = 0;
            public int NewBtSpeed = 0;
            public List<string> commands = new List<string>();
        }
        public class ResetWorkerTask
        {
            public string PortName = "";
            public int Speed = 0;
        }
        /// <summary>
        /// Fields keep their defaults when no reply line matches them. A BtSpeed of 0 is then shown
        /// as "0" in both speed boxes by BtInfoToForm.
        /// </summary>
        public class ReadWorkerResult
        {
            public String Serial = "";
            public String Pin = "";
            public int BtSpeed = 0;

            public ReadWorkerTask readTask = null;
        }
        /// <summary>
        /// Thrown at the end of ReadWorkerJob when no probed speed gave a result. ReadCompleted
        /// tells it apart from port and I/O errors to pick its message.
        /// </summary>
        public class AdapterNotFoundException : Exception
        {
        }
        public class AdapterNotConfigured : Exception
        {
        }

        /// <summary>
        /// Applied to each trimmed reply line from the 060/061 type; the patterns are not anchored,
        /// so they can match anywhere in a line. Examples: "SET BT NAME ABC" gives "ABC", "SET BT
        /// AUTH * 1234" gives "1234", and "SET CONTROL BAUD 9600,8n1" gives 9600.
        /// </summary>
        private Regex m_RegExpSerial = new Regex(@"SET BT NAME (.+)", RegexOptions.Singleline);
        private Regex m_RegExpPin = new Regex(@"SET BT AUTH \* ([\w]+)", RegexOptions.Singleline);
        private Regex m_RegExpSpeed = new Regex(@"SET CONTROL BAUD ([\d]+),[\w]+", RegexOptions.Singleline);
        private Regex m_RegExpError = new Regex(@"SYNTAX ERROR", RegexOptions.Singleline);

        /// <summary>
        /// Used on 062 replies: one pattern spots the name line by the serial prefix, the other the
        /// version line. VersionForServiceMode062 is written on the worker thread and read, then
        /// reset, in ReadCompleted.
        /// </summary>
        private Regex RegExpName062 = new Regex(@"Galleza_", RegexOptions.Singleline);
        private Regex RegExpVer062 = new Regex(@"RN4678", RegexOptions.Singleline);
        private string VersionForServiceMode062 = null;

        /// <summary>
        /// The whole entry must be 1 to 7 digits: "1234567" passes, while "12345678" and "12a"
        /// fail.
        /// </summary>
        private Regex m_RegExpCheckSerial = new Regex(@"^\d{1,7}$", RegexOptions.Singleline);

        /// <summary>
        /// This order is the search order in BFindSpeed once the current speed has been moved to
        /// the front. It is also the list of rates the 062 type accepts on write. The sorted copy
        /// feeds both speed combo boxes.
        /// </summary>
        private List<int> m_availableSpeeds = new List<int> { 19200, 9600, 4800, 115200, 14400, 38400, 57600 };
        private List<int> m_availableSpeedsSorted = new List<int>();

        /// <summary>
        /// Holds the one operation in flight and is non-null while it runs; the completion handlers
        /// clear it. m_searchingFlag is true only for a search started by BFindSpeed_Click, which
        /// turns that button into a stop button.
        /// </summary>
        private BackgroundWorker m_worker = null;
        private bool m_searchingFlag = false;

        /// <summary>
        /// Removed from the read name in BtInfoToForm, added to the digits in the 062 write
        /// command, and looked for in reset replies.
        /// </summary>
        private string m_serialPrefix = "Galleza_";

        private DeviceType deviceType = DeviceType.notSet;
        /// <summary>
        /// Set when a 062 write starts and consumed by the next ReadCompleted, which is the
        /// verifying read, so the adapter-found message is skipped there. WriteCompleted clears it
        /// when the write fails, because then no read follows.
        /// </summary>
        private bool wasWritten = false;

        /// <summary>
        /// DeviceSelection maps the selected index to a type: 0 is the 060/061 type and 1 is the
        /// 062 type, so this order must stay in step with that switch.
        /// </summary>
        private List<string> listOfDevicesStrings = new List<string> { "АСБТ-060/061", "АСБТ-062" };

        public MainWindow()
        {
            InitializeComponent();

            // A sorted copy lets the combo boxes list rates in ascending order while
            // m_availableSpeeds keeps its search order.
            m_availableSpeedsSorted.AddRange(m_availableSpeeds);
            m_availableSpeedsSorted.Sort();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = "Настройка Bluetooth-адаптера";

            LoadSettings();
            UpdateVisuals();
        }

        private void LoadSettings()
        {
            // ApplicationSettingsBase.Upgrade carries over values saved under an earlier
            // application build. Clearing and saving the flag makes this run only once.
            if (Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            cbPort.ItemsSource = SerialPort.GetPortNames();

            // The saved port is restored only if it is still present; otherwise the first port is
            // chosen, and with no ports nothing is selected.
            if (Properties.Settings.Default.Port != "" && cbPort.Items.IndexOf(Properties.Settings.Default.Port) != -1)
                cbPort.SelectedItem = Properties.Settings.Default.Port;
            else if (cbPort.Items.Count > 0) cbPort.SelectedIndex = 0;

            cbSpeed.ItemsSource = m_availableSpeedsSorted;
            cbBtSpeed.ItemsSource = m_availableSpeedsSorted;
            // A saved speed that is not in the list falls back to Items[0], which is 4800 because
            // the items are sorted.
            if (cbSpeed.Items.Contains(Properties.Settings.Default.Speed))
                cbSpeed.SelectedItem = Properties.Settings.Default.Speed;
            else if (cbSpeed.Items.Count > 0) cbSpeed.SelectedItem = cbSpeed.Items[0];

            deviceTypeComboBox.ItemsSource = listOfDevicesStrings;
        }

        /// <summary>
        /// Any exception, such as a null SelectedItem when nothing is chosen, is caught and
        /// ignored, and then nothing is saved. If the speed fails to parse, 0 is stored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                Properties.Settings.Default.Port = cbPort.SelectedItem.ToString();
                int tempSpeedValue;
                int.TryParse(cbSpeed.SelectedItem.ToString(), out tempSpeedValue);
                Properties.Settings.Default.Speed = tempSpeedValue;

                Properties.Settings.Default.DataBitsSettings = Properties.Settings.Default.DataBitsSettings;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called after each worker start and in each completion handler, so the enabled state of
        /// the controls tracks m_worker.
        /// </summary>
        private void UpdateVisuals()
        {
            // Any running worker locks every control that could start another port operation,
            // except the search button during a speed search, so that it can stop the search.
            // m_worker is set back to null only in the completed handlers.
            bool bWorking = m_worker != null;
            cbPort.IsEnabled = !bWorking;
            cbSpeed.IsEnabled = !bWorking;
            bFindSpeed.IsEnabled = !bWorking || m_searchingFlag;
            bFindSpeed.Content = !m_searchingFlag ? "Определить" : "Остановить";
            bRead.IsEnabled = !bWorking;
            bWrite.IsEnabled = !bWorking;
            bReset.IsEnabled = !bWorking;
            deviceTypeComboBox.IsEnabled = !bWorking;
            portRefresh.IsEnabled = !bWorking;
        }

        /// <summary>
        /// One button both starts and stops the search. With no worker running it starts one;
        /// otherwise it asks the running worker to cancel, and the worker checks for that before
        /// each line read.
        /// </summary>
        private void BFindSpeed_Click(object sender, RoutedEventArgs e)
        {
            if (m_worker == null)
            {
                ClearFields();
                SaveSettings();

                List<int> speedList = new List<int>(m_availableSpeeds);

                int cbSpeedValue = -1;
                // The typed speed is moved to the front so it is tried first. Remove does nothing
                // when the value is absent, yet Insert still adds it. For example, 9600 gives
                // [9600, 19200, 4800, 115200, 14400, 38400, 57600], while 1200 gives eight entries
                // with 1200 first.
                if (int.TryParse(cbSpeed.Text, out cbSpeedValue))
                {
                    speedList.Remove(cbSpeedValue);
                    speedList.Insert(0, cbSpeedValue);
                }
                if (speedList.Count > 0)
                {
                    m_worker = new BackgroundWorker();
                    // Needed so that the second click's CancelAsync sets CancellationPending for
                    // ReadWorkerJob.
                    m_worker.WorkerSupportsCancellation = true;
                    m_worker.DoWork += new DoWorkEventHandler(ReadWorkerJob);
                    m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ReadCompleted);

                    ReadWorkerTask task = new ReadWorkerTask();
                    task.PortName = cbPort.Text;
                    task.Speeds = speedList;
                    // Set before the worker starts, so UpdateVisuals keeps the search button
                    // enabled as a stop button.
                    m_searchingFlag = true;
                    m_worker.RunWorkerAsync(task);
                }
            }
            else
            {
                m_worker.CancelAsync();
            }
            UpdateVisuals();
        }

        /// <summary>
        /// The prefix is removed so the box holds only the part that BWrite_Click checks as 1 to 7
        /// digits. Both speed boxes get the adapter's speed, so later port operations use the rate
        /// that was found.
        /// </summary>
        private void BtInfoToForm(ReadWorkerResult result)
        {
            if (result.Serial.StartsWith(m_serialPrefix))
                tbSerial.Text = result.Serial.Remove(0, m_serialPrefix.Length);
            else
                tbSerial.Text = result.Serial;

            tbPin.Text = result.Pin;
            cbBtSpeed.Text = result.BtSpeed.ToString();
            cbSpeed.Text = result.BtSpeed.ToString();
        }

        /// <summary>
        /// Runs on the worker thread. It opens the port once, changes BaudRate for each candidate
        /// speed, and stops at the first speed that produces a result. Exceptions, including a busy
        /// port failing to open, reach the completion handler as e.Error.
        /// </summary>
        private void ReadWorkerJob(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            ReadWorkerTask task = (ReadWorkerTask)e.Argument;
            List<int> speeds = task.Speeds;
            String line;
            bool bInitialErrorFlag;
            using (SerialPort port = new SerialPort(task.PortName))
            {
                // The timeout bounds each ReadLine; the TimeoutException it raises is caught below
                // and ends the read loop for that speed.
                port.ReadTimeout = Properties.Settings.Default.ReadTimeout;
                port.RtsEnable = true;
                port.Open();
                List<string> lines = new List<string>();
                Match m;
                // One result object serves every speed attempt, so a pin or speed matched at an
                // earlier rate stays in it.
                ReadWorkerResult result = new ReadWorkerResult();
                result.readTask = task;

                // With deviceType notSet, the port opens and closes with no exchange, and the
                // exception below leads ReadCompleted to ask for a device type.
                switch (deviceType)
                {
                    case DeviceType.Asbt060:
                        for (int i = 0; i < speeds.Count; ++i)
                        {
                            int speed = speeds[i];
                            // Entries of 0 or less are skipped; for example, a typed "0" that was
                            // put at the front of the list.
                            if (speed <= 0)
                                continue;

                            // Buffers and collected lines are cleared so that replies from the
                            // previous speed are not parsed as replies at this one.
                            port.DiscardOutBuffer();
                            port.DiscardInBuffer();
                            lines.Clear();
                            port.BaudRate = speed;
                            bInitialErrorFlag = false;
                            WriteToPort(port, "set");

                            // Up to 100 lines are read per speed; a read timeout or any read
                            // exception ends the loop sooner. Cancellation is checked before each
                            // read, so a stop request waits at most one ReadTimeout.
                            int iTimes = 100;
                            while (iTimes-- > 0)
                            {
                                if (worker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    return;
                                }

                                try
                                {
                                    line = port.ReadLine().Trim();
                                    // Only the first error line triggers a repeated "set" and is
                                    // itself left out of the lines. Any later error lines are kept
                                    // and simply match nothing.
                                    if (!bInitialErrorFlag)
                                    {
                                        m = m_RegExpError.Match(line);
                                        if (m.Success)
                                        {
                                            bInitialErrorFlag = true;
                                            WriteToPort(port, "set");
                                            //send second "set" command
                                            continue;
                                        }
                                    }
                                    lines.Add(line);
                                }
                                catch
                                {
                                    break;
                                }
                            }
                            // Each line is tried against name, then pin, then speed, and the first
                            // match wins. Only a name match sets e.Result, so a speed whose reply
                            // carries just pin or speed lines does not end the search.
                            foreach (string l in lines)
                            {
                                m = m_RegExpSerial.Match(l);
                                if (m.Success)
                                {
                                    result.Serial = m.Groups[1].Value;
                                    e.Result = result;
                                    continue;
                                }

                                m = m_RegExpPin.Match(l);
                                if (m.Success)
                                {
                                    result.Pin = m.Groups[1].Value;
                                    continue;
                                }

                                m = m_RegExpSpeed.Match(l);
                                if (m.Success)
                                {
                                    int.TryParse(m.Groups[1].Value, out result.BtSpeed);
                                    continue;
                                }
                            }
                            // The search ends at the first speed that returned a name line.
                            // BtSpeed here comes from the reply text, not from the rate that was
                            // probed.
                            if (e.Result != null)
                                break;
                        }
                        break;

                    // The whole command batch is written before any reply is read, so replies pile
                    // up in the input buffer. At 100 ms per command, sending the batch takes about
                    // 600 ms.
                    case DeviceType.Asbt062:
                        for (int i = 0; i < speeds.Count; ++i)
                        {
                            int speed = speeds[i];
                            if (speed <= 0)
                                continue;

                            port.DiscardOutBuffer();
                            port.DiscardInBuffer();
                            lines.Clear();
                            port.BaudRate = speed;
                            bInitialErrorFlag = false;
                            WriteToPort(port, "---");
                            WriteToPort(port, "$$$");
                            WriteToPort(port, "V");
                            WriteToPort(port, "GN");
                            WriteToPort(port, "GU");
                            WriteToPort(port, "---");

                            int iTimes = 100;
                            while (iTimes-- > 0)
                            {
                                if (worker.CancellationPending)
                                {
                                    e.Cancel = true;
                                    return;
                                }

                                try
                                {
                                    // This type gets no error-line retry, so every line is kept.
                                    line = port.ReadLine().Trim();
                                    lines.Add(line);
                                }
                                catch
                                {
                                    break;
                                }

                            }

                            foreach (string l in lines)
                            {

                                // Either a version line or a name line counts as success at this
                                // probe. BtSpeed is then the probe rate itself, because no speed
                                // is parsed from these replies.
                                m = RegExpVer062.Match(l);
                                if (m.Success)
                                {
                                    string[] array = l.Split(' ');
                                    // The version text is built only when the line has at least
                                    // four space-separated tokens. The completed handler uses it to
                                    // confirm the adapter was found, and then clears it.
                                    if (array.Length > 3)
                                        VersionForServiceMode062 = "Версия ПО модуля: " + array[1] + " " + array[2] + " " + array[3];
                                    result.BtSpeed = speed;
                                    e.Result = result;
                                    continue;
                                }
                                m = RegExpName062.Match(l);
                                if (m.Success)
                                {
                                    // The serial is the token after the first space. A matching
                                    // line with no space makes the index throw, and the job then
                                    // ends with an error.
                                    string[] array = l.Split(' ');
                                    result.Serial = array[1];
                                    result.BtSpeed = speed;
                                    e.Result = result;
                                    continue;
                                }
                            }
                            if (e.Result != null)
                                break;
                        }
                        break;

                    case DeviceType.notSet:
                        break;
                }
            }
            // Reached with no result when the type is notSet or no speed matched. The throw
            // becomes e.Error.
            if (e.Result == null)
                throw new AdapterNotFoundException();
        }

        private void BRead_Click(object sender, RoutedEventArgs e)
        {
            ReadFields();
        }

        /// <summary>
        /// Reads at the single rate in the COM speed box. The Read button uses it, and so do the
        /// chained reads after a write or reset. m_searchingFlag stays false, so the search button
        /// stays disabled while it runs.
        /// </summary>
        private void ReadFields(Action onSuccess = null)
        {
            ClearFields();

            int speed;
            // A non-numeric speed stops here, before any worker is created, so m_worker keeps its
            // old value.
            if (!int.TryParse(cbSpeed.Text, out speed))
            {
                MessageBox.Show("Выберите скорость COM-порта");
                return;
            }
            m_worker = new BackgroundWorker();
            m_worker.DoWork += new DoWorkEventHandler(ReadWorkerJob);
            m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ReadCompleted);

            ReadWorkerTask task = new ReadWorkerTask();
            task.PortName = cbPort.Text;
            task.Speeds = new List<int> { speed };
            task.onSuccess = onSuccess;
            m_worker.RunWorkerAsync(task);
            UpdateVisuals();
        }

        private void ReadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled and Error are checked before Result, because
            // RunWorkerCompletedEventArgs.Result throws when the work was cancelled or failed. A
            // cancelled search shows nothing.
            if (e.Cancelled)
            {
            }
            else if (e.Error != null)
            {
                switch (deviceType)
                {
                    // A notSet type ends in AdapterNotFoundException, and any error in that case
                    // leads to the request to choose the adapter type.
                    case DeviceType.notSet:
                        MessageBox.Show("Выберите тип адаптера");
                        break;

                    case DeviceType.Asbt060:
                        if (e.Error is UnauthorizedAccessException)
                        {
                            MessageBox.Show("COM-порт занят");
                        }
                        else if (e.Error is AdapterNotFoundException)
                        {

                            MessageBox.Show("Адаптер не найден");
                        }
                        else
                        {
                            MessageBox.Show("Ошибка связи с адаптером");
                        }
                        break;

                    // The 062 messages add a reminder that the adapter must be in service mode.
                    case DeviceType.Asbt062:
                        if (e.Error is UnauthorizedAccessException)
                        {
                            MessageBox.Show("COM-порт занят");
                        }
                        else if (e.Error is AdapterNotFoundException)
                        {
                            MessageBox.Show("Адаптер не найден. Убедитесь, что адаптер находится в режиме СЕРВИС");
                        }
                        else
                        {
                            MessageBox.Show("Ошибка связи с адаптером. Убедитесь, что адаптер находится в режиме СЕРВИС");
                        }
                        break;
                }

            }
            else if (e.Result != null)
            {
                // On success the form is filled, the port and speed are saved, and then the
                // optional onSuccess callback runs.
                ReadWorkerResult result = (ReadWorkerResult)e.Result;
                BtInfoToForm(result);
                SaveSettings();
                result.readTask.onSuccess?.Invoke();
            }
            // The 062 found message appears only when the read was not a write verification and a
            // version line with at least four tokens was seen.
            if (deviceType == DeviceType.Asbt062)
            {
                if (wasWritten)
                    wasWritten = false;
                else
                {
                    if (VersionForServiceMode062 != null)
                        MessageBox.Show("Адаптер Galleza АС найден");
                }
            }
            VersionForServiceMode062 = null;
            // Cleanup runs for every outcome, so the controls are re-enabled even after an error
            // or a cancel.
            m_worker = null;
            m_searchingFlag = false;
            UpdateVisuals();
        }

        /// <summary>
        /// Same check order as ReadCompleted. On success it copies the new link speed into the COM
        /// speed box; for example, writing 38400 makes the verifying read open the port at 38400.
        /// </summary>
        private void WriteCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
            }
            else if (e.Error != null)
            {
                // No verifying read follows a failed write, so its flag is dropped here.
                wasWritten = false;
                if (e.Error is UnauthorizedAccessException)
                {
                    MessageBox.Show("COM-порт занят");
                }
                else
                {
                    MessageBox.Show("Ошибка связи с адаптером");
                }
            }
            else
            {
                WriteWorkerResult result = (WriteWorkerResult)e.Result;
                if (result.Success)
                {
                    switch (deviceType)
                    {
                        case DeviceType.Asbt060:
                            if (result.writeTask.NewBtSpeed > 0)
                                cbSpeed.Text = result.writeTask.NewBtSpeed.ToString();
                            break;

                        case DeviceType.Asbt062:
                            if (result.writeTask.NewBtSpeed > 0)
                                cbSpeed.Text = result.writeTask.NewBtSpeed.ToString();
                            break;

                        case DeviceType.notSet:
                            break;
                    }
                }
            }
            // m_worker must be cleared before ReadFields below, which stores a new worker in it;
            // clearing it afterwards would drop that worker.
            m_worker = null;
            UpdateVisuals();

            // The cast is safe only after the cancel and error checks, for the reason given in
            // ReadCompleted. The success message shows only if the verifying read succeeds;
            // otherwise ReadCompleted shows its error instead.
            if (!e.Cancelled && e.Error == null && ((WriteWorkerResult)e.Result).Success)
            {
                ReadFields(() =>
                {
                    MessageBox.Show("Запись прошла успешно");
                });
            }
        }

        /// <summary>
        /// Clears only the fields read from the adapter; the port and COM speed stay as they are.
        /// </summary>
        private void ClearFields()
        {
            cbBtSpeed.SelectedIndex = -1;
            tbPin.Clear();
            tbSerial.Clear();
        }

        /// <summary>
        /// The 062 type hides the PIN field and its label and allows editing of the serial, which
        /// only the 062 write sends. Choosing the 060/061 type shows them again and locks the
        /// serial.
        /// </summary>
        private void DeviceSelection(object sender, RoutedEventArgs e)
        {
            switch (deviceTypeComboBox.SelectedIndex)
            {
                case 0:
                    deviceType = DeviceType.Asbt060;
                    tbPin.Visibility = Visibility.Visible;
                    label4.Visibility = Visibility.Visible;
                    bReset.Content = "Очистить сопряжения";
                    cbBtSpeed.Visibility = Visibility.Visible;
                    label5.Visibility = Visibility.Visible;
                    tbSerial.IsEnabled = false;
                    break;

                case 1:
                    deviceType = DeviceType.Asbt062;
                    tbPin.Visibility = Visibility.Hidden;
                    label4.Visibility = Visibility.Hidden;
                    bReset.Visibility = Visibility.Visible;
                    bReset.Content = "Сброс адаптера";
                    tbSerial.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Checks run in order, and the first one that fails shows a message and returns before any
        /// worker starts.
        /// </summary>
        private void BWrite_Click(object sender, RoutedEventArgs e)
        {
            if (deviceType == DeviceType.notSet)
            {
                MessageBox.Show("Выберите тип адаптера");
                return;
            }
            // Blank input is checked before the pattern so that it gets its own message. A pattern
            // failure also clears the box.
            if (tbSerial.Text.Trim() == "")
            {
                MessageBox.Show("Введите корректный серийный номер");
                return;
            }
            if (!m_RegExpCheckSerial.Match(tbSerial.Text).Success)
            {
                MessageBox.Show("Серийный номер должен состоять из цифр в количестве от 1 до 7");
                tbSerial.Clear();
                return;
            }
            if (deviceType == DeviceType.Asbt060)
            {
                // The 060/061 type needs a non-blank PIN; its characters are not checked further.
                if (tbPin.Text.Trim() == "")
                {

                    MessageBox.Show("Введите корректный PIN-код");
                    return;
                }
            }
            int btSpeed;
            // The accepted range is 1200 to 115200 inclusive. Values typed in the editable box
            // need not be in the speed list, except for the 062 type, which takes only listed rates.
            if (!(int.TryParse(cbBtSpeed.Text, out btSpeed) && btSpeed >= 1200) || btSpeed > 115200
                || (deviceType == DeviceType.Asbt062 && !m_availableSpeeds.Contains(btSpeed)))
            {
                MessageBox.Show("Введите корректную скорость адаптера");
                return;
            }
            int speed;
            // The COM speed is the rate the port uses while sending the commands.
            if (!int.TryParse(cbSpeed.Text, out speed))
            {
                MessageBox.Show("Выберите скорость COM-порта");
                return;
            }
            m_worker = new BackgroundWorker();
            m_worker.DoWork += new DoWorkEventHandler(WriterWorkerJob);
            m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WriteCompleted);

            WriteWorkerTask task = new WriteWorkerTask();
            task.PortName = cbPort.Text;
            task.Speed = speed;
            switch (deviceType)
            {
                case DeviceType.notSet:
                    return;

                case DeviceType.Asbt060:
                    // The 060/061 commands set the PIN and the link speed, with the data-bits text
                    // taken from settings; the serial is not sent.
                    task.commands.Add("SET BT AUTH * " + tbPin.Text);
                    task.commands.Add("SET CONTROL BAUD " + btSpeed.ToString() + "," + Properties.Settings.Default.DataBitsSettings);
                    task.NewBtSpeed = btSpeed;
                    m_worker.RunWorkerAsync(task);
                    break;

                case DeviceType.Asbt062:
                    task.commands.Add("---");
                    task.commands.Add("$$$");
                    // The name sent is the prefix plus the typed digits. "R,1" gets special
                    // handling in WriterWorkerJob.
                    task.commands.Add("SN," + m_serialPrefix + tbSerial.Text);
                    task.commands.Add("SU," + BtSpeedConverterFor062(btSpeed));
                    task.commands.Add("R,1");
                    task.commands.Add("---");
                    task.NewBtSpeed = btSpeed;
                    m_worker.RunWorkerAsync(task);
                    // Set after the worker starts, so the verifying read that follows skips the
                    // adapter-found message.
                    wasWritten = true;
                    break;
            }

            UpdateVisuals();

        }

        /// <summary>
        /// Maps a link speed to the code sent with "SU". BWrite_Click passes only listed speeds; any
        /// other speed gets the same code as 115200.
        /// </summary>
        private string BtSpeedConverterFor062(int btSpeed)
        {
            switch (btSpeed)
            {
                case 4800:
                    return "0A";
                case 9600:
                    return "09";
                case 14400:
                    return "08";
                case 19200:
                    return "07";
                case 38400:
                    return "05";
                case 57600:
                    return "04";
                case 115200:
                    return "03";
                default:
                    return "03";
            }
        }

        /// <summary>
        /// Success is set only after the last command, so any exception leaves it false and ends
        /// the job as e.Result becomes unavailable. No replies are read.
        /// </summary>
        private void WriterWorkerJob(object sender, DoWorkEventArgs e)
        {
            WriteWorkerTask task = (WriteWorkerTask)e.Argument;
            WriteWorkerResult result = new WriteWorkerResult();
            result.writeTask = task;
            e.Result = result;

            using (SerialPort port = new SerialPort(task.PortName))
            {
                port.Open();
                port.BaudRate = task.Speed;
                port.ReadTimeout = 1000;
                foreach (string c in task.commands)
                {
                    // "R,1" is written twice with a 1000 ms pause between, so that step takes at
                    // least 1200 ms with the 062 pacing.
                    if (c.Equals("R,1"))
                    {
                        WriteToPort(port, c);
                        Thread.Sleep(1000);
                    }
                    WriteToPort(port, c);
                }
                result.Success = true;
            }
            // BWrite_Click always sets NewBtSpeed to at least 1200, so this one-second pause,
            // taken after the port is closed, happens on every successful write and delays the
            // verifying read.
            if (task.NewBtSpeed > 0)
                Thread.Sleep(1000);
        }

        /// <summary>
        /// The 060/061 type gets one ASCII byte every 30 ms, then the port's NewLine, which by
        /// default is a line feed. Sending "set" thus takes about 120 ms. Characters outside ASCII
        /// are sent as '?'. The 062 type gets the whole line, then a 100 ms pause. notSet writes
        /// nothing.
        /// </summary>
        private void WriteToPort(SerialPort port, string command)
        {
            switch (deviceType)
            {
                case DeviceType.Asbt060:

                    var bytes = Encoding.ASCII.GetBytes(command);

                    for (int i = 0; i < bytes.Length; i++)
                    {
                        port.Write(bytes, i, 1);
                        Thread.Sleep(30);
                    }
                    port.WriteLine("");
                    Thread.Sleep(30);
                    break;

                case DeviceType.Asbt062:

                    port.WriteLine(command);
                    Thread.Sleep(100);
                    break;

                case DeviceType.notSet:
                    break;
            }
        }

        /// <summary>
        /// The worker lambda captures task and reads deviceType and m_worker while it runs. The two
        /// device types take entirely different reset paths.
        /// </summary>
        private void BReset_Click(object sender, RoutedEventArgs e)
        {
            if (deviceType == DeviceType.notSet)
            {
                MessageBox.Show("Выберите тип адаптера");
                return;
            }

            int speed;
            if (!int.TryParse(cbSpeed.Text, out speed))
            {
                MessageBox.Show("Выберите скорость COM-порта");
                return;
            }

            ResetWorkerTask task = new ResetWorkerTask();
            task.PortName = cbPort.Text;
            task.Speed = speed;

            m_worker = new BackgroundWorker();
            m_worker.DoWork += new DoWorkEventHandler((object o, DoWorkEventArgs args) =>
            {
                ResetWorkerResult result = new ResetWorkerResult();
                result.ResetTask = task;
                args.Result = result;

                switch (deviceType)
                {
                    case DeviceType.notSet:
                        break;

                    case DeviceType.Asbt060:

                        using (SerialPort port = new SerialPort(task.PortName))
                        {
                            port.Open();
                            port.BaudRate = task.Speed;
                            port.ReadTimeout = Properties.Settings.Default.ReadTimeout;
                            // After clearing the pairings, "set" asks for the configuration
                            // listing. Fewer than 10 reply lines counts as failure, with an empty
                            // message.
                            string clearCommand = "set bt pair *";
                            WriteToPort(port, clearCommand);
                            WriteToPort(port, "set");

                            int iTimes = 100;
                            List<string> lines = new List<string>();
                            while (iTimes-- > 0)
                            {
                                if (m_worker.CancellationPending)
                                {
                                    args.Cancel = true;
                                    return;
                                }
                                try
                                {
                                    lines.Add(port.ReadLine().Trim());
                                }
                                catch
                                {
                                    break;
                                }
                            }
                            if (lines.Count < 10)
                            {
                                throw new Exception("");
                            }

                            // Any trimmed reply line that starts with "SET BT PAIR " in any case
                            // means a pairing remains. Only the exact lowercase echo of the clear
                            // command is excluded.
                            if (lines.Any(line => line.Trim().ToUpper().StartsWith("SET BT PAIR ") && !line.Equals(clearCommand)))
                            {
                                throw new Exception("Не удалось очистить сопряжения");
                            }
                            result.Success = true;
                        }
                        break;

                    case DeviceType.Asbt062:

                        // A fixed command sequence with pauses. Counting the 100 ms pacing, it
                        // takes about 2.6 s before replies are read at the old rate.
                        using (SerialPort port = new SerialPort(task.PortName))
                        {
                            port.Open();
                            port.BaudRate = task.Speed;
                            port.ReadTimeout = 1000;
                            List<string> lines = new List<string>();
                            WriteToPort(port, "---");
                            WriteToPort(port, "$$$");
                            WriteToPort(port, "V");

                            WriteToPort(port, "GN");

                            WriteToPort(port, "SF,1");
                            Thread.Sleep(750);

                            WriteToPort(port, "SX,02,00");
                            WriteToPort(port, "SO,,");

                            WriteToPort(port, "SU,07");
                            Thread.Sleep(50);

                            WriteToPort(port, "R,1");
                            Thread.Sleep(1000);

                            int iTimes = 100;

                            while (iTimes-- > 0)
                            {
                                if (m_worker.CancellationPending)
                                {
                                    args.Cancel = true;
                                    return;
                                }
                                try
                                {
                                    lines.Add(port.ReadLine().Trim());
                                }
                                catch
                                {
                                    break;
                                }
                            }

                            // The first reply line containing the prefix is used. If it splits
                            // into exactly two space-separated tokens, the second token is sent
                            // again as the name at 19200, the rate the UI switches to.
                            string correctName = lines.FirstOrDefault(stringToCheck => stringToCheck.Contains(m_serialPrefix));
                            if (correctName != null)
                            {
                                string[] array = correctName.Split(' ');
                                if (array.Length == 2)
                                {
                                    port.BaudRate = 19200;
                                    Thread.Sleep(10);
                                    WriteToPort(port, "---");

                                    WriteToPort(port, "$$$");
                                    WriteToPort(port, "SN," + array[1]);
                                    WriteToPort(port, "---");
                                }
                            }
                            // Checked once more after the rename, so a cancel requested during it
                            // still ends as cancelled.
                            if (m_worker.CancellationPending)
                            {
                                args.Cancel = true;
                                return;
                            }

                            result.Success = true;
                        }

                        break;
                }
            });
            // For the 062 only, the COM speed field is set to 19200 before the reset finishes, so
            // the read that follows connects at the post-reset rate. Clearing pairings on the
            // 060/061 leaves the adapter's speed as it was.
            if (deviceType == DeviceType.Asbt062)
                cbSpeed.Text = "19200";
            // A busy port gets its own message. Other errors show the exception's message, so the
            // empty-message failure from the line-count check falls back to the generic text.
            // m_worker is cleared before ReadFields for the same reason as in WriteCompleted.
            m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object o, RunWorkerCompletedEventArgs args) =>
            {
                if (args.Cancelled)
                {
                }
                else if (args.Error != null)
                {
                    if (args.Error is UnauthorizedAccessException)
                    {
                        MessageBox.Show("COM-порт занят");
                    }
                    else
                    {
                        MessageBox.Show(!string.IsNullOrEmpty(args.Error.Message) ? args.Error.Message : "Ошибка связи с адаптером");
                    }
                }
                else
                {
                }
                m_worker = null;
                UpdateVisuals();

                // The follow-up read uses the COM speed box, which for the 062 type was already
                // set to 19200, and shows the type's success message only if that read succeeds.
                if (!args.Cancelled && args.Error == null && ((ResetWorkerResult)args.Result).Success)
                {
                    switch (deviceType)
                    {
                        case DeviceType.notSet:
                            break;

                        case DeviceType.Asbt060:
                            ReadFields(() => MessageBox.Show("Все сопряжения удалены!"));
                            break;

                        case DeviceType.Asbt062:
                            ReadFields(() => MessageBox.Show("Устройство сброшено к заводским настройкам. " +
                                "Скорость связи с АСБТ-062 19200. " +
                                "Скорость связи АСБТ-062 с прибором 19200"));
                            break;
                    }
                }
            });
            m_worker.RunWorkerAsync(task);
            UpdateVisuals();
        }

        /// <summary>
        /// Re-lists the COM ports without restoring the saved one; UpdateVisuals disables this
        /// while a worker runs.
        /// </summary>
        private void PortRefresh(object sender, RoutedEventArgs e)
        {
            cbPort.ItemsSource = SerialPort.GetPortNames();

        }
    }
}
