/*
 * Holds the connection settings for one mailbox: an incoming server side, an outgoing SMTP side,
 * credentials and mailbox addresses. Worker starts one polling loop per entry in
 * ConfigOptions.MailOptions, passes the entry to MailClientManager, and names the loop by
 * NameMailOption in its log lines. Every property except Password raises PropertyChanged with its
 * own name, so settings-window bindings refresh. Password is a plain auto-property, so editing it
 * raises no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SignService.Model;

/// <summary>
/// Параметры подключения к почтовому серверу
/// </summary>
public class MailOption : INotifyPropertyChanged
{
    /// <summary>
    /// String fields start as null until set, so a freshly constructed instance returns null from
    /// these getters despite the non-nullable type.
    /// </summary>
    private string _adressIn = null!;
    private int _portIn;
    private bool _useSSLIn;
    private string _adressOut = null!;
    private int _portOut;
    private bool _useSSLOut;
    private string _user = null!;
    private string _protocol = null!;
    private bool _auntificateSMTP;
    private string _nameMailOption = null!;
    private string _outMailAdress = null!;
    private string _inMailAdress = null!;

    /// <summary>
    /// Пароль
    /// </summary>
    public string Password { get; set; } = null!;
    /// <summary>
    /// Адрес IMAP сервера
    /// </summary>
    public string AdressIn { get => _adressIn; set
        {
            _adressIn = value;
            // The raised names are literal strings, so renaming a property without changing its
            // string silently breaks that binding.
            OnPropertyChanged("AdressIn");
        } 
    }
    /// <summary>
    /// Порт IMAP сервера
    /// </summary>
    public int PortIn { get => _portIn; set
        {
            // No range check is made; 0 or any other int is stored as given.
            _portIn = value;
            OnPropertyChanged("PortIn");
        }
    }
    /// <summary>
    /// Использовать SSL IMAP
    /// </summary>
    public bool UseSSLIn { get => _useSSLIn; set
        {
            // Each SSL flag applies to one direction only; the incoming and outgoing flags are
            // independent.
            _useSSLIn = value;
            OnPropertyChanged("UseSSLIn");
        }
    }
    /// <summary>
    /// Адрес SMTP сервера
    /// </summary>
    public string AdressOut { get => _adressOut; set
        {
            _adressOut = value;
            OnPropertyChanged("AdressOut");
        }
    }
    /// <summary>
    /// Порт SMTP сервера
    /// </summary>
    public int PortOut { get => _portOut; set
        {
            _portOut = value;
            OnPropertyChanged("PortOut");
        }
    }
    /// <summary>
    /// Использовать SMTP SSL
    /// </summary>
    public bool UseSSLOut { get => _useSSLOut; set 
        {
            _useSSLOut = value;
            OnPropertyChanged("UseSSLOut");
        }
    }
    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string User { get => _user; set
        {
            _user = value;
            OnPropertyChanged("User");
        }
    }
    /// <summary>
    /// Протокол входящей почты
    /// </summary>
    public string Protocol { get => _protocol; set 
        {
            // Free text; nothing in this class checks it against known protocols.
            _protocol = value;
            OnPropertyChanged("Protocol");
        }
    }
    /// <summary>
    /// Авторизация SMTP
    /// </summary>
    public bool AuntificateSMTP { get => _auntificateSMTP; set
        {
            // Stored as given; nothing here ties it to User or Password being set.
            _auntificateSMTP = value;
            OnPropertyChanged("AuntificateSMTP");
        }
    }
    /// <summary>
    /// Псевдоним почтового ящика для программы
    /// </summary>
    public string NameMailOption { get => _nameMailOption; set
        {
            // Worker uses this alias in its start and error log lines, so distinct aliases keep
            // the loops apart in the log.
            _nameMailOption = value;
            OnPropertyChanged("NameMailOption");
        }
    }
    /// <summary>
    /// Есходящий почтовый адрес
    /// </summary>
    public string OutMailAdress { get => _outMailAdress; set
        {
            _outMailAdress = value;
            OnPropertyChanged("OutMailAdress");
        }
    }
    /// <summary>
    /// Входной почтовый адрес
    /// </summary>
    public string InMailAdress { get => _inMailAdress; set
        {
            _inMailAdress = value;
            OnPropertyChanged("InMailAdress");
        }
    }
    #region -----реализация INotify-----
    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "")
    {
        // Handlers run synchronously on the thread of the setter that raised the event.
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
    }
    #endregion
}
