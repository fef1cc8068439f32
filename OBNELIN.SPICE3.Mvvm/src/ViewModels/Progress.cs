/*
 * Builds a one-line progress text from the value, with its format and unit, followed by the
 * message, and rebuilds it on each primary change. Assigning Text directly also sets
 * IsHoldingText, which stops those rebuilds until it is cleared. Clearing it rebuilds the text at
 * once.
 */
using System.Linq;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

public class Progress : ViewModelBase
{
	#region Primary Properties

	private double? _Value;
	public double? Value {
		get => _Value;
		set
		{
			if (Set(ref _Value, value))
			{
				// HasValue follows Value only when Value actually changes.
				HasValue = value.HasValue;
			}

			if (!IsHoldingText)
			{
				UpdateText();
			}
		}
	}

	private bool _HasValue;
	public bool HasValue {
		get => _HasValue;
		private set => Set(ref _HasValue, value);
	}

	private string _ValueFormat;
	public string ValueFormat {
		get => _ValueFormat;
		set {
			Set(ref _ValueFormat, value);
			if (!IsHoldingText)
			{
				UpdateText();
			}
		}
	}

	private string _Unit;
	public string Unit {
		get => _Unit;
		set {
			Set(ref _Unit, value);
			if (!IsHoldingText)
			{
				UpdateText();
			}
		}
	}

	private string _Message;
	public string Message {
		get => _Message;
		set {
			Set(ref _Message, value);
			if (!IsHoldingText)
			{
				UpdateText();
			}
		}
	}

	#endregion Primary Properties

	#region Secondary Properties

	private string _Text;
	public string Text {
		get => _Text;
		set {
			IsHoldingText = true;
			Set(ref _Text, value);
		}
	}

	private bool _IsHoldingText;
	public bool IsHoldingText {
		get => _IsHoldingText;
		set {
			Set(ref _IsHoldingText, value);
			if (!value)
			{
				UpdateText();
			}
		}
	}

	#endregion

	private string UpdateText()
	{
		// E.g. Value 12, ValueFormat "0", Unit " s" and Message "left" give "12 s left"; a null
		// Value leaves just "left".
		var value = _Value.HasValue ? _Value.Value.ToString(ValueFormat) + Unit : null;
		var text = string.Join(" ", new string[] { value, Message }.Where(s => !string.IsNullOrEmpty(s)));
		Set(ref _Text, text, nameof(Text));

		return text;
	}

	public override string ToString() => Text;
}
