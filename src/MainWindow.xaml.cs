/*
 * Runs a WPF window that puts a serial device into its bootloader and loads an .enc firmware file
 * into it over XMODEM. The update button first calls goBootloaderMode, which probes the port for
 * Modbus firmware or a firmware console, asks either one to reboot into the bootloader, waits for
 * the port to come back and confirms the bootloader prompt. Only then does it start a
 * BackgroundWorker whose doWork reopens the port by name, wakes the console, sends the xmodem
 * command and streams the file. Progress and messages come back through ProgressChanged into the
 * bar and a timestamped log, and the worker field is the only state the click handler shares with
 * doWork. A second button, shown only on demand, writes a serial number through the bootloader
 * console.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using ZenvaLia.Modbus;

namespace BootloaderExample
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created anew on every update click; doWork reports through this field, so it has to be
        /// assigned before RunWorkerAsync starts the background thread.
        /// </summary>
        BackgroundWorker worker;

        public MainWindow()
        {
            InitializeComponent();
            // Lists the ports present when the window opens.
            foreach (string p in SerialPort.GetPortNames())
                comPortsComboBox.Items.Add(p);
            // Selects the last listed port; with no ports the index is 0 - 1 = -1, which leaves
            // nothing selected.
            comPortsComboBox.SelectedIndex = SerialPort.GetPortNames().Length - 1;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // Only .enc files are offered in the dialog.
            dlg.Filter = "Файл прошивки *.enc|*.enc";
            if (dlg.ShowDialog() == true)
                textBox.Text = dlg.FileName;
        }

        /// <summary>
        /// Succeeds when the device answers a bare carriage return with its '$' prompt within 3000
        /// ms; pending input is dropped first so an earlier prompt cannot satisfy the wait.
        /// </summary>
        bool ReadInfo(SerialPort comPort)
        {
            comPort.DiscardInBuffer();
            ComPortHelper.write(comPort, "\r");
            return ComPortHelper.read_from_serial_until_prompt(comPort, '$', 0, 3000);
        }

        /// <summary>
        /// DoWork receives a single object, so the file and port names are packed here; they are
        /// copied from the controls on the UI thread because the worker thread must not read WPF
        /// controls.
        /// </summary>
        struct WorkArgs
        {
            public string firmwareFileName;
            public string comPortName;
        };

        /// <summary>
        /// Runs on the worker thread. Every exit path reports 100 with a message, so the log always
        /// gets one closing line, and completeWork re-enables the button afterwards whatever the
        /// outcome.
        /// </summary>
        private void doWork(object sender, DoWorkEventArgs arg)
        {
            WorkArgs args = (WorkArgs)arg.Argument;
            byte[] firmware = null;
            string comPort = null;
            try
            {
                // The whole file is loaded into memory before the port is touched, so a missing or
                // unreadable file stops the run without any serial traffic.
                firmware = System.IO.File.ReadAllBytes(args.firmwareFileName);
            }
            catch (Exception exc)
            {
                worker.ReportProgress(100, "Can't write firmware:" + exc.Message);
                return;
            }
            try
            {
                comPort = args.comPortName;
                var serialPort = new SerialPort(comPort);
                if (!ComPortHelper.open(comPort, serialPort))
                {
                    worker.ReportProgress(100, "Can't open serial port:" + comPort);
                    return;
                }
                // The console must answer with its prompt before the xmodem command is sent,
                // otherwise the command could be lost.
                if (!ReadInfo(serialPort))
                {
                    worker.ReportProgress(100, "Device not respond!");
                    ComPortHelper.close(serialPort);
                    return;
                }
                // The command puts the bootloader into receive mode; xmodem_send then waits for
                // the receiver's NAK before sending the first block.
                ComPortHelper.write(serialPort, "xmodem\r");
                int progress = 0;
                // A coefficient of 1 lets this single transfer span the whole 0..100 bar, starting
                // from progress 0.
                bool result = XModem.xmodem_send(serialPort, firmware, 3000, worker, ref progress, 1);
                // The port is closed before the result is inspected, so success and failure both
                // release it.
                ComPortHelper.close(serialPort);
                if (result)
                {
                    worker.ReportProgress(100, "Firmware successfully writed.");
                }
                else
                {
                    worker.ReportProgress(100, "Can't write firmware!");
                    return;
                }
            }
            catch (Exception e)
            {
                worker.ReportProgress(100, "Can't write firmware:" + e.Message);
                return;
            }
        }

        /// <summary>
        /// Runs on the UI thread because the worker was created there. Reports from xmodem_send
        /// carry no text and only move the bar; only non-empty strings reach the log.
        /// </summary>
        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
            string message = e.UserState as string;
            if ((message != null) && (message.Length > 0))
                log(message);
        }

        /// <summary>
        /// Re-enables the button that button1_Click disabled; it fires after doWork returns on
        /// every path.
        /// </summary>
        private void completeWork(object sender, RunWorkerCompletedEventArgs e)
        {
            button1.IsEnabled = true;
        }

        void log(string str)
        {
            // Prefixes each line with the time as HH:mm:ss using invariant culture, and rebuilds
            // the whole text on each call.
            logPanel.Text = logPanel.Text + DateTime.Now.ToString("HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + str + "\n";
            logScroll.ScrollToEnd();
        }

        /// <summary>
        /// Treats any non-null reply to a read-holding-registers request (device address 1,
        /// arguments 256 and 64) as a sign that Modbus firmware is running; a null reply sends
        /// goBootloaderMode on to the console check.
        /// </summary>
        bool checkIsFirmware(SerialPort serialPort)
        {
            serialPort.DiscardInBuffer();
            ZenvaLia.Modbus.Modbus mb = new ZenvaLia.Modbus.Modbus();
            uint addr = 0x00000001;
            byte[] response = mb.SendRequestToPort(ref serialPort, addr,
                ZenvaLia.Modbus.MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null);
            return response != null;
        }

        /// <summary>
        /// Clears pending input, sends the reset command and closes the port, so a caller has to
        /// reopen the port before further use.
        /// </summary>
        void bootloader2firmware(SerialPort serialPort)
        {
            ComPortHelper.readExisting(serialPort);
            ComPortHelper.write(serialPort, "reset\r");
            ComPortHelper.close(serialPort);
        }

        /// <summary>
        /// Sends user function 0x41 with index 3 to device address 1, then waits up to 1000 ms for
        /// at most 8 reply bytes. The reply is not inspected; goBootloaderMode instead judges
        /// success by the port reappearing and the bootloader prompt answering.
        /// </summary>
        void firmware2bootloader(SerialPort serialPort)
        {
            serialPort.DiscardInBuffer();
            ZenvaLia.Modbus.Modbus mb = new ZenvaLia.Modbus.Modbus();
            uint addr = 0x00000001;
            ushort index = 3;
            byte[] request = mb.GenerateRequest(addr,
                ZenvaLia.Modbus.MB_Functions.MB_USER_FUNCTION_65, index, 0, null);
            ComPortHelper.write(serialPort, request, request.Length);
            byte[] response = new byte[8];
            ComPortHelper.read(serialPort, response, response.Length, 1000);
            ComPortHelper.close(serialPort);
        }

        /// <summary>
        /// Order matters: the device is switched to the bootloader first, then the file and port
        /// are checked; the button stays disabled from here until completeWork runs.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (!goBootloaderMode())
            {
                MessageBox.Show("Нет связи с загрузчиком!", "Ошибка!");
                return;
            }
            if (!File.Exists(textBox.Text))
            {
                MessageBox.Show("Выберите файл прошивки *.enc!", "Не удалось открыть файл прошивки!");
                return;
            }
            if (comPortsComboBox.SelectedItem == null)
            {
                MessageBox.Show("Выберите COM-порт!");
                return;
            }
            button1.IsEnabled = false;
            log("Start update...");
            progressBar.Value = 0;
            // A fresh worker per click means the three handlers are attached exactly once to each
            // instance.
            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(doWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(completeWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            WorkArgs args = new WorkArgs();
            args.firmwareFileName = textBox.Text;
            // The port is passed by name; doWork opens its own SerialPort because goBootloaderMode
            // has already closed the one it used.
            args.comPortName = comPortsComboBox.SelectedItem.ToString();
            worker.RunWorkerAsync(args);

        }

        /// <summary>
        /// Rebuilds the list each time the drop-down opens; clearing the items also clears the
        /// current selection until a port is picked from the refreshed list.
        /// </summary>
        private void comPortsComboBox_DropDownOpened(object sender, EventArgs e)
        {
            comPortsComboBox.Items.Clear();
            foreach (string p in SerialPort.GetPortNames())
                comPortsComboBox.Items.Add(p);
        }

        /// <summary>
        /// Invokes an empty delegate synchronously at ApplicationIdle priority, so the dispatcher
        /// first runs all higher-priority work such as layout and rendering; this lets new log
        /// lines appear while the UI thread is otherwise blocked by Thread.Sleep.
        /// </summary>
        public static void RefreshUI(DependencyObject obj)
        {
            obj.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new NoArgDelegate(delegate { }));
        }

        private delegate void NoArgDelegate();

        /// <summary>
        /// Runs on the UI thread and blocks it during reboots. Handles three cases in turn: Modbus
        /// firmware, console firmware, or a device already in the bootloader; it returns true only
        /// when the final bootloader prompt check passes. Each reboot path waits 2 s and then polls
        /// the port list up to five times one second apart, so it gives up after roughly 7 s.
        /// </summary>
        private bool goBootloaderMode()
        {
            bool bootloaderOk = false;
            if (comPortsComboBox.SelectedItem == null)
            {
                MessageBox.Show("Выберите COM-порт!");
                return bootloaderOk;
            }
            SerialPort serialPort = new SerialPort();
            if (!ComPortHelper.open(comPortsComboBox.SelectedItem.ToString(), serialPort))
            {
                MessageBox.Show("Не удалось открыть COM-порт!", "Ошибка!");
                return bootloaderOk;
            }
            // если прошивка
            if (checkIsFirmware(serialPort))
            {
                log("Device in firmware mode (connect to Modbus). Reboot to bootloader...");
                RefreshUI(logPanel);
                // запоминаем порт для поиска после перезагрузки
                string portReboot = serialPort.PortName;
                // обращаемся к загрузчику
                this.firmware2bootloader(serialPort);
                // надо закрыть, потому что после перезагрузки этот же порт может быть найден 
                ComPortHelper.close(serialPort);
                // перезагружаемся и ждем доступности порта
                Thread.Sleep(2000);
                // For example, if the port returns 3 s after the reboot request: after the 2 s
                // sleep the first check misses and one more second is waited, then the second
                // check finds it and breaks.
                for (int i = 0; i < 5; i++)
                {
                    if (SerialPort.GetPortNames().Contains(portReboot) == true)
                        break;
                    log("Wait device reboot...");
                    RefreshUI(logPanel);
                    Thread.Sleep(1000);
                }
                // Checked again because the loop can end after five misses without breaking.
                if (SerialPort.GetPortNames().Contains(portReboot) == false)
                {
                    log("ERROR: Device not fount.");
                    return bootloaderOk;
                }
            }
            else if (BootloaderHelper.checkIsFirmwareConsole(serialPort))
            {
                log("Device in firmware mode (connect to console). Reboot to bootloader...");
                RefreshUI(logPanel);
                // запоминаем порт для поиска после перезагрузки
                string portReboot = serialPort.PortName;
                // обращаемся к загрузчику
                BootloaderHelper.rebootFirmware2bootloaderConsole(serialPort);
                // надо закрыть, потому что после перезагрузки этот же порт может быть найден 
                ComPortHelper.close(serialPort);
                // перезагружаемся и ждем доступности порта
                Thread.Sleep(2000);
                for (int i = 0; i < 5; i++)
                {
                    if (SerialPort.GetPortNames().Contains(portReboot) == true)
                        break;
                    log("Wait device reboot...");
                    RefreshUI(logPanel);
                    Thread.Sleep(1000);
                }
                if (SerialPort.GetPortNames().Contains(portReboot) == false)
                {
                    log("ERROR: Device not fount.");
                    return bootloaderOk;
                }
            }
            // In both reboot paths the port was closed and must be reopened by its selected name;
            // when no reboot happened the port is still open from the first open and is reused as
            // is.
            if ((!serialPort.IsOpen) && (!ComPortHelper.open(comPortsComboBox.SelectedItem.ToString(), serialPort)))
            {
                MessageBox.Show("can't open serial");
                return bootloaderOk;
            }
            if (BootloaderHelper.checkIsBootloaderConsole(serialPort))
            {
                log("Device in Bootloader mode.");
                RefreshUI(logPanel);
                bootloaderOk = true;
            }
            else
                MessageBox.Show("ERROR: Device not respond.");
            // Closed on both outcomes so doWork can later open the same port by name.
            ComPortHelper.close(serialPort);
            return bootloaderOk;
        }

        /// <summary>
        /// Writes a serial number only to a device that has none: parse the number, reach the
        /// bootloader console, read its info, refuse if a serial is already present, write it with
        /// the current time as production date, then reconnect after 2 s and read it back to
        /// confirm.
        /// </summary>
        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            uint serialNum = 0;
            // TryParse rejects empty text, signs, non-digits and values above 4294967295.
            if (!UInt32.TryParse(serialTextBox.Text, out serialNum))
            {
                MessageBox.Show("Введите корректный серийный номер!", "Ошибка!");
                return;
            }
            if (comPortsComboBox.SelectedItem == null)
            {
                MessageBox.Show("Выберите COM-порт!");
                return;
            }
            SerialPort comPort = BootloaderHelper.findAndOpenBootloaderConsole(comPortsComboBox.SelectedItem.ToString());
            if ((comPort == null) || (comPort.IsOpen == false))
            {
                MessageBox.Show("Нет связи с загрузчиком!", "Ошибка!");
                return;
            }

            string uid;
            string serialString;
            DateTime prodDate;
            BootloaderHelper.getInfo(comPort, out uid, out serialString, out prodDate);
            // Any non-empty serial string counts as already programmed and stops here, closing the
            // port first.
            if (serialString.Length != 0)
            {
                MessageBox.Show("В устройстве уже есть серийный номер: " + serialString, "Ошибка!");
                ComPortHelper.close(comPort);
                return;
            }

            // The production date read from the device is replaced by the current local time
            // before writing.
            prodDate = DateTime.Now;
            BootloaderResult writeSerial = BootloaderHelper.writeSerialNum(comPort, serialNum, prodDate);
            ComPortHelper.close(comPort);
            // если есть ошибка, выводим её
            if (writeSerial != BootloaderResult.OK)
            {
                // The message shown to the user comes from the helper's table keyed by the result
                // code.
                string errorString = BootloaderHelper.BootloaderResultToString[writeSerial];
                log(errorString);
                MessageBox.Show(errorString, "Ошибка!");
                return;
            }
            // Waits 2 s before searching for the bootloader again to read the new values back.
            Thread.Sleep(2000);
            comPort = BootloaderHelper.findAndOpenBootloaderConsole(comPortsComboBox.SelectedItem.ToString());
            if ((comPort == null) || (comPort.IsOpen == false))
            {
                MessageBox.Show("Нет связи после записи серийника!", "Ошибка!");
                return;
            }
            BootloaderHelper.getInfo(comPort, out uid, out serialString, out prodDate);
            // The confirmation appears only when the re-read serial is non-empty; otherwise the
            // method ends silently after closing the port.
            if ((serialString != null) && (serialString.Length > 0))
            {
                string message = "В устройство записан серийный номер: " + serialString;
                log(message);
                MessageBox.Show(message, "OK");
            }
            ComPortHelper.close(comPort);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The serial-number box and its button become visible only when the firmware path box
            // holds exactly this text; nothing in the window hides them again.
            if (textBox.Text == "lyutik")
            {
                serialTextBox.Visibility = Visibility.Visible;
                button3.Visibility = Visibility.Visible;
            }
        }
    }
}
