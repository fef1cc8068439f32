/*
 * Holds a password and shows it as Text: plainly while IsRevealing is set, otherwise as
 * PasswordChar repeated once per character, or empty for null. Assigning Text sets the password. A
 * change to any of the three re-announces Text, and a new password also reaches
 * PasswordChangedCallback.
 */
namespace OBNELIN.SPICE3.Mvvm.ViewModels;

#pragma warning disable RCS1169 // Make field read-only.
public class InsecurePasswordText : ViewModelBase
{
	private string _Password;
	public string Text { 
		get => IsRevealing ? Password : new string(PasswordChar, Password?.Length ?? 0);
		set => Password = value;
	}
	public string Password {
		get => _Password;
		set {
			if (Set(ref _Password, value))
			{
				OnPropertyChanged(nameof(Text));
				PasswordChangedCallback?.Invoke(value);
			}
		}
	}
	public Action<string> PasswordChangedCallback { get; set; }
	private bool _IsRevealing;
	public bool IsRevealing
	{
		get => _IsRevealing;
		set {
			if (Set(ref _IsRevealing, value))
			{
				OnPropertyChanged(nameof(Text));
			}
		}
	}
	private char _PasswordChar = '●';
	public char PasswordChar
	{
		get => _PasswordChar;
		set {
			if (Set(ref _PasswordChar, value))
			{
				OnPropertyChanged(nameof(Text));
			}
		}
	}
}
