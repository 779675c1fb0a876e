using System.Windows;
using System.Xml.Serialization;
using SignService.Model;

namespace SignService;

/// <summary>
/// Окно настроек: показывает настройки из config.sc в папке программы (или новые) для правки и сохранения
/// </summary>
public partial class Config : Window
{
    /// <summary>
    /// Сертификаты ГОСТ для выбора: отпечаток и описание
    /// </summary>
    public List<Tuple<string, string>> CertificatesList { get; } = ProcessMessageUtils.GetCertificatesList();

    public Config()
    {
        InitializeComponent();
        string path = Path.Combine(AppContext.BaseDirectory, "config.sc");
        ConfigOptions options = new ConfigOptions { Declarants = { new Declarant() { IdDeclarant = "", Certificates = "" } } };
        if (File.Exists(path))
        {
            XmlSerializer ser = new XmlSerializer(typeof(ConfigOptions));
            using var reader = new StringReader(Utils.FromAes256(File.ReadAllBytes(path)));
            options = (ConfigOptions)ser.Deserialize(reader)!;
        }
        DataContext = options;
    }
}
