/*
 * Holds the service settings that the WPF settings window binds to and that the service reads when
 * it starts. Each stored setter raises PropertyChanged so bound controls refresh. ManySertificate
 * and SingleDeclarant are computed views over Declarants and are excluded from XML. SaveCommand
 * serializes the object to XML, encrypts it with Utils.ToAes256 into config.sc, then tries to
 * restart the Windows service named SignService so the new values take effect. Startup
 * deserializes a ConfigOptions from XML, so the public property names also form the stored format.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows;
using System.Xml.Serialization;

namespace SignService.Model;

/// <summary>
/// Основные параметры конфигурации
/// </summary>
public class ConfigOptions : INotifyPropertyChanged
{
    private int _port;
    private bool _useHTTPS;
    private bool _useMail;
    private bool _saveMessage;
    private bool _isGodMode;

    /// <summary>
    /// Сохраняет настрйоки в файл
    /// </summary>
    private Command? _saveCommand;
    /// <summary>
    /// Each command is built on first access and then cached, so bindings always get the same
    /// instance.
    /// </summary>
    private Command? _addCommand;
    private Command? _closeCommand;
    private Command? _copyCommand;

    /// <summary>
    /// Пароль доступа к серверу подписи
    /// </summary>
    public string AuthPassword { get; set; } = null!;

    //поля заполнения
    /// <summary>
    /// Конвертация сертификата в декларанта
    /// </summary>
    public ObservableCollection<Declarant> Declarants { get; set; } = null!;

    /// <summary>
    /// Параметры подключения к почтовым серверам
    /// </summary>
    public ObservableCollection<MailOption> MailOptions { get; set; } = null!;

    #region Конструктор
    public ConfigOptions()
    {
        Declarants = new ObservableCollection<Declarant>();
        // The handler is attached only to the collection created here; assigning a different
        // collection to Declarants leaves it unsubscribed.
        Declarants.CollectionChanged += Declarants_CollectionChanged;
        MailOptions = new ObservableCollection<MailOption>();
    }
    /// <summary>
    /// When a removal, replace or reset leaves exactly one declarant, its IdDeclarant is cleared
    /// and both computed properties are re-announced, so the window falls back to
    /// single-certificate mode. For example, deleting one of two entries leaves Count 1 and the
    /// remaining entry loses its ID. Add events are ignored.
    /// </summary>
    private void Declarants_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Declarants.Count == 1)
        {
            if (e.Action is not NotifyCollectionChangedAction.Add)
            {
                Declarants[0].IdDeclarant = string.Empty;
                OnPropertyChanged("ManySertificate");
                OnPropertyChanged("SingleDeclarant");
            }
        }
    }
    #endregion конструктор
    #region Свойства
    /// <summary>
    /// Порт входящих подключений
    /// </summary>
    public int Port
    {
        get { return _port; }
        set
        {
            _port = value;
            OnPropertyChanged("Port");
        }
    }
    /// <summary>
    /// Использовать HTTPS
    /// </summary>
    public bool UseHTTPS
    {
        get { return _useHTTPS; }
        set
        {
            _useHTTPS = value;
            OnPropertyChanged("UseHTTPS");
        }
    }
    /// <summary>
    /// Использоание нескольких сертификатов
    /// </summary>
    [XmlIgnore]
    public bool ManySertificate
    {
        // True only with two or more declarants.
        get => Declarants.Count > 1;
        set
        {
            // Switching off with several entries removes from the front until one remains, so with
            // A, B, C only C is kept. Any other call appends a blank entry; with one existing
            // entry that gives Count 2, and the getter then returns true.
            if (!value && Declarants.Count > 1)
            {
                while (Declarants.Count > 1) Declarants.RemoveAt(0);
            }
            else
            {
                Declarants.Add(new Declarant() { IdDeclarant = "", Certificates = "" });
            }
            OnPropertyChanged("ManySertificate");
        }
    }
    /// <summary>
    /// Подпись сертификатом при одном декларанте.
    /// </summary>
    [XmlIgnore]
    public string? SingleDeclarant
    {
        get
        {
            // In multi mode there is no single value. Otherwise SingleOrDefault yields the only
            // entry, or a fresh blank Declarant when the list is empty, so an empty list reads as
            // an empty string.
            if (ManySertificate) return null;
            else return Declarants.SingleOrDefault(new Declarant() { IdDeclarant = "", Certificates = "" }).Certificates;
        }

        set
        {
            // An entry is created first so the value lands in the collection rather than in the
            // throwaway default object.
            if (Declarants.Count == 0) Declarants.Add(new Declarant() { IdDeclarant = "", Certificates = "" });
            Declarants.SingleOrDefault(new Declarant() { IdDeclarant = "", Certificates = "" }).Certificates = value!;
            OnPropertyChanged("SingleDeclarant");
        }
    }
    /// <summary>
    /// Использование почты для приема сообщений на подпись
    /// </summary>
    public bool UseMail
    {
        get { return _useMail; }
        set
        {
            _useMail = value;
            OnPropertyChanged("UseMail");
        }
    }
    /// <summary>
    /// Сохранять на диск принятые и отправленные сообщения
    /// </summary>
    public bool SaveMassage
    {
        get { return _saveMessage; }
        set
        {
            _saveMessage = value;
            OnPropertyChanged("SaveMassage");
        }
    }
    /// <summary>
    /// Режим полета разрешен
    /// </summary>
    [XmlIgnore]
    public bool GodMode
    {
        get { return _isGodMode; }
        set
        {
            _isGodMode = value;
            OnPropertyChanged("GodMode");
        }
    }
    #endregion поля
    #region Реализация INotify
    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
    }
    #endregion
    #region Комманды
    /// <summary>
    /// Сохранение конфигурации в файл
    /// </summary>
    public Command SaveCommand
    {
        get
        {
            return _saveCommand ??=
            new Command(obj =>
            {
                // Mapping the empty prefix to the empty namespace keeps the xsi and xsd
                // declarations off the root element.
                XmlSerializerNamespaces? ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                XmlSerializer ser = new XmlSerializer(typeof(ConfigOptions));
                using (StringWriter sw = new Utf8StringWriter())
                {
                    ser.Serialize(sw, this, ns);
                    // The file path is relative to the working directory. The file is written
                    // before any restart attempt, so the settings are kept even if the restart
                    // fails.
                    File.WriteAllBytes("config.sc", Utils.ToAes256(sw.ToString()));
                }
                // The service is stopped if it can be, waiting up to 30 seconds, and then started
                // again if it is stopped. A running service that cannot be stopped, a failed
                // start, or any exception (such as a missing service or a WaitForStatus timeout)
                // ends in the manual-restart message. The window passed as the parameter is then
                // closed in every case, so the parameter must be a Config window.
                try
                {
                    using ServiceController sc = new ServiceController("SignService");
                    if (sc.CanStop)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    else if (sc.Status is ServiceControllerStatus.Running)
                    {
                        _ = MessageBox.Show("Настройки сохранены. Перезапустите службу вручную.");
                    }
                    if (sc.Status is ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        if (sc.Status is ServiceControllerStatus.Running) _ = MessageBox.Show("Настройки сохранены. Служба перезапущена.");
                        else _ = MessageBox.Show("Настройки сохранены. Перезапустите службу вручную.");
                    }
                    else if (sc.Status is not ServiceControllerStatus.Running) _ = MessageBox.Show("Настройки сохранены. Перезапустите службу вручную.");
                }
                catch { _ = MessageBox.Show("Настройки сохранены. Перезапустите службу вручную."); }
                ((Config)obj).Close();//не забываем закрыть окно
            }
            );
        }
    }
    /// <summary>
    /// Добавление декларанта
    /// </summary>
    public Command AddCommand
    {
        get
        {
            return _addCommand ??=
            new Command(obj =>
            {
                // The collection handler ignores Add events, so adding an entry does not clear any
                // IDs.
                Declarants.Add(new Declarant() { IdDeclarant = "", Certificates = "" });
            }
            );
        }
    }
    /// <summary>
    /// Закрытие формы
    /// </summary>
    public Command CloseCommand
    {
        get
        {
            return _closeCommand ??=
            new Command(obj =>
            {
                ((Window)obj).Close();
            }
            );
        }
    }
    /// <summary>
    /// Копирует переданное значение в буфер обмена
    /// </summary>
    public Command CopyCommand =>
        _copyCommand ??= new Command(obj =>
            {
                // The command parameter goes to the clipboard as given.
                Clipboard.SetDataObject(obj);
            }
        );
    #endregion команды
}
