/*
 * Holds one declarant entry: an ID and its allowed signing certificates, bound from the settings
 * window. Certificates always reads back in upper case, while the stored text keeps the case it
 * was entered in. DeleteCommand removes this entry from whichever collection is passed as its
 * parameter.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SignService.Model;

/// <summary>
/// Config-поля
/// </summary>
public class Declarant : INotifyPropertyChanged
{
    private string _idDeclarant = null!;
    private string _certificates = null!;
    private Command? _deleteCommand;

    /// <summary>
    /// ID декларанта
    /// </summary>
    public string IdDeclarant
    {
        get => _idDeclarant;
        set
        {
            _idDeclarant = value;
            OnPropertyChanged("IdDeclarant");
        }
    }

    /// <summary>
    /// Список разрешенных сертификатов подписи
    /// </summary>
    public string Certificates
    {
        // A null value stays null; otherwise "ab" is returned as "AB".
        get => _certificates?.ToUpper();
        set
        {
            _certificates = value;
            OnPropertyChanged("Certificates");
        }
    }
    #region -----реализация INotify-----
    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "")
    {
        if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop));
    }
    #endregion
    #region -----Команды-----
    public Command DeleteCommand =>
    _deleteCommand ??=
        new Command(obj =>
        {
            // A parameter that is not an ObservableCollection<Declarant> makes this do nothing.
            // The command is enabled only while the passed collection is non-empty, and a null
            // parameter disables it.
            if (obj is ObservableCollection<Declarant> declarants) declarants.Remove(this);
        },
        (obj) => ((ObservableCollection<Declarant>?)obj)?.Count > 0);
    #endregion
}
