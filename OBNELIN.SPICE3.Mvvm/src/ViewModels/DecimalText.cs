using System.Globalization;
using static System.Decimal;

namespace OBNELIN.SPICE3.Mvvm.ViewModels;

/// <summary>
/// Model for entering a <see cref="decimal"/> <see cref="Value"/>.
/// </summary>
public class DecimalText : ViewModelBase
{
	/// <summary>
	/// Formatted text, not including any permissive input.
	/// The putative <see cref="Value"/> is <see cref="Format"/>ted.
	/// If no formatting is required the value of <see cref="Text"/> is
	/// conceptually identical to dt.<see cref="ToString">ToString()</see>.
	/// </summary>
	/// <remarks>
	/// Formatting is required e.g. to implement <see cref="MinValue"/> and <see cref="MaxValue"/>. 
	/// This internal member is unnecessary in the end when the <c>Binding</c> is done on
	/// dt.<see cref="Value"/>, but retained here for clarity.
	/// </remarks>
	protected string _Text;

	/// <summary>
	/// Value from user.
	/// </summary>
	protected decimal? _Input;
	
	/// <summary>
	/// Validated and formatted user input.
	/// </summary>
	protected decimal? _Value;

	/// <summary>
	/// Optional value used when <see cref="Input"/> is <c>null</c>.
	/// </summary>
	protected decimal? _DefaultValue;

	/// <summary>
	/// <see langword="true"/> iff the current <see cref="Value"/> is valid.
	/// </summary>
	protected bool _IsValid;

	/// <summary>
	/// Optional minimum value. Exposed as <see cref="MinValue"/>.
	/// </summary>
	protected decimal? _MinValue;

	/// <summary>
	/// Optional maximum value. Exposed as <see cref="MaxValue"/>.
	/// </summary>
	protected decimal? _MaxValue;

	/// <summary>
	/// Optional maximum number of decimal places. Exposed as <see cref="DecimalPlaces"/>.
	/// </summary>
	protected int? _DecimalPlaces;

	/// <summary>
	/// Optional conversion to integral values.
	/// </summary>
	/// <remarks>Exposed via <see cref="Rounding"/>.</remarks>
	protected RoundingMode? _RoundingMode;

	/// <summary>
	/// Optional <see cref="string"/> format applied to <see cref="decimal"/>.
	/// The <see cref="NumberStyles"/> must permit the specified format.
	/// </summary>
	protected string _ValueFormat;

	/// <summary>
	/// Formatted text, not including any permissive input.
	/// The putative <see cref="Value"/> is <see cref="Format"/>ted.
	/// If no formatting is required the value of <see cref="Text"/> is
	/// conceptually identical to dt.<see cref="ToString">ToString()</see>.
	/// </summary>
	/// <remarks>
	/// Formatting is required e.g. to implement <see cref="MinValue"/> and <see cref="MaxValue"/>. 
	/// This internal member is unnecessary in the end when the <c>Binding</c> is done on
	/// dt.<see cref="Value"/>, but retained here for clarity.
	/// </remarks>
	public string Text
	{
		// An empty or null _Text falls back to Value formatted with ValueFormat and FormatInfo, so
		// Text is null only when Value is also null.
		get => string.IsNullOrEmpty(_Text) ? ToString(Value) : _Text;
		set => Update(value);
	}

	/// <summary>
	/// Value from user.
	/// </summary>
	protected decimal? Input { get => _Input; }

	/// <summary>
	/// Value from user.
	/// Assign to <see langword="this"/> to override <see cref="DefaultValue"/>.
	/// This is effctively the same as <see cref="Update(decimal?)"/>.
	/// </summary>
	public decimal? Value
	{ get => _Value; set => Update(value); }

	/// <summary>
	/// Optional value used when <see cref="Input"/> is <c>null</c>.
	/// </summary>
	public decimal? DefaultValue
	{
		get => _DefaultValue;
		set
		{
			// Each constraint setter re-runs Update on the stored Input, so Value, Text and
			// IsValid follow the new setting at once, and only when it actually changed.
			if (Set(ref _DefaultValue, value))
			{
				Refresh();
			}
		}
	}

	/// <summary>
	/// Ultimately, the target user input is <see cref="Value"/>.
	/// <see cref="Parse"/> attempts to turn <see cref="Text"/> into an interim user input dt.<see cref="Input"/>.
	/// While <see cref="Validate"/>ing the dt.<see cref="Input">Input</see>/<see cref="Text"/>
	/// into a putative value the following transformations are likely to occur:
	/// <list type="number">
	/// <item><see cref="Input"/> being <c>null</c> no valid input will have been provided;
	/// <see cref="DefaultValue"/> may apply, otherwise the dt.<see cref="Value">Value</see> is <c>null</c>.</item>
	/// <item><see cref="Rounding"/> and/or <see cref="DecimalPlaces"/> is applied to the putative value. </item>
	/// <item><see cref="ValueFormat"/> is applied to the putative value.</item>
	/// <item><see cref="Validate"/> checks the putative value against constraints such as <see cref="MinValue"/>
	/// and <see cref="MaxValue"/> but not <see cref="DefaultValue"/>, updating the dt.<see cref="Value">Value</see>
	/// and, if valid, assigning the validated value to the <see cref="Text"/>.</item>
	/// </list>
	/// </summary>
	public virtual bool IsValid { get => _IsValid; }

	/// <summary>
	/// True whenever Input is null, even when DefaultValue is also null and Value is therefore
	/// null.
	/// </summary>
	public virtual bool IsDefaultValue { get => Input is null; }
	public virtual bool IsDefaultText { get => string.IsNullOrEmpty(_Text); }

	/// <summary>
	/// Optional minimum value.
	/// </summary>
	/// <remarks>
	/// This may be used by UI elements to constrain or indicate input rather than testing the validity of the dt.<see cref="Value"/>.
	/// </remarks>
	public decimal? MinValue
	{
		get => _MinValue;
		set
		{
			if (Set(ref _MinValue, value))
			{
				Refresh();
			}
		}
	}

	/// <summary>
	/// Optional maximum value
	/// </summary>
	/// <remarks>
	/// This may be used by UI elements to constrain or indicate input rather than testing the validity of the dt.<see cref="Value"/>.
	/// </remarks>
	public decimal? MaxValue
	{
		get => _MaxValue;
		set
		{
			if (Set(ref _MaxValue, value))
			{
				Refresh();
			}
		}
	}

	/// <summary>
	/// Optional maxium number of decimal places applied to <see cref="Value"/> and <see cref="Text"/>.
	/// </summary>
	public int? DecimalPlaces
	{
		get => _DecimalPlaces;
		set
		{
			if (Set(ref _DecimalPlaces, value))
			{
				Refresh();
			}
		}
	}

	/// <summary>
	/// Optional conversion to integral values.
	/// </summary>
	public RoundingMode? Rounding
	{
		get => _RoundingMode;
		set
		{
			if (Set(ref _RoundingMode, value))
			{
				Refresh();
			}
		}
	}

	/// <summary>
	/// Default <see cref="IFormatProvider"/> for conversion from <see cref="Text"/>
	/// to <see cref="Value"/>.
	/// </summary>
	/// <remarks>This is implemented as a default implementation for <see cref="Parse(string)"/>.</remarks>
	protected IFormatProvider _FormatInfo = NumberFormatInfo.CurrentInfo;
	/// <inheritdoc cref="_FormatInfo" />
	public IFormatProvider FormatInfo
	{
		get => _FormatInfo;
		set
		{
			if (Set(ref _FormatInfo, value))
			{
				// This only reformats the text; Format is not re-run, so Value keeps its earlier
				// rounding.
				Set(ref _Text, ToString(Value), nameof(Text));
			}
		}
	}

	/// <summary>
	/// Default <see cref="NumberStyles"/> for conversion from <see cref="Text"/>
	/// to <see cref="Value"/>.
	/// </summary>
	/// <remarks>This is implemented as a default implementation for <see cref="Parse(string)"/>.</remarks>
	protected NumberStyles _NumberStyles = NumberStyles.Number;
	/// <inheritdoc cref="_NumberStyles" />
	public NumberStyles NumberStyles
	{
		get => _NumberStyles;
		// No refresh here; the new styles only affect the next Parse.
		set => Set(ref _NumberStyles, value);
	}

	/// <summary>
	/// Optional <see cref="string"/> format applied to <see cref="decimal"/>.
	/// The <see cref="NumberStyles"/> must permit the specified format.
	/// </summary>
	public string ValueFormat
	{
		get => _ValueFormat;
		set
		{
			if (Set(ref _ValueFormat, value))
			{
				// This only reformats the text; Value is not re-run through Format, so the
				// ValueFormat round-trip applies from the next Update.
				Set(ref _Text, ToString(Value), nameof(Text));
			}
		}
	}

	/// <summary>
	/// Set to arbitrarily modify results on <see cref="Update"/> before internal state updates.
	/// </summary>
	public Func<Data, Data> OnUpdate { get; set; }

	/// <summary>
	/// Attempts to convert <see cref="Text"/>.
	/// </summary>
	/// <param name="text">String to convert.</param>
	/// <returns>Successful conversion or <c>null</c>.</returns>
	/// <remarks>If a text format is required it must be supported by <see cref="NumberStyles"/> and <see cref="FormatInfo"/></remarks>
	public virtual decimal? Parse(string text) =>
		TryParse(text, NumberStyles, FormatInfo, out var value) ? value : null;

	/// <summary>
	/// Formats an <see cref="Input"/> into a putative <see cref="Value"/>.
	/// </summary>
	/// <param name="input"></param>
	/// <returns>Formatted putative <see cref="Value"/>.</returns>
	public virtual decimal Format(decimal input)
	{
		// Clamping happens before rounding, so rounding can move the value back outside a limit.
		// For example, MaxValue 2.5 with AwayFromZero and DecimalPlaces 0 turns 3 into 2.5 and
		// then into 3. Validate re-checks the limits for this reason.
		if (MinValue is decimal min && input < min)
		{
			input = min;
		}
		else if (MaxValue is decimal max && input > max)
		{
			input = max;
		}

		// With DecimalPlaces 1 and no Rounding, 2.75 becomes 2.8 and 2.65 becomes 2.6 (midpoint to
		// even). With Floor, 2.75 becomes 2 and DecimalPlaces is ignored.
		var value = Round(input, Rounding, DecimalPlaces);

		if (!string.IsNullOrEmpty(ValueFormat))
		{
			// The value is sent through ValueFormat and parsed again so Value holds exactly what
			// the text shows (for example "F1" turns 2.74 into 2.7). Parse must accept the
			// formatted text, or .Value throws InvalidOperationException.
			value = Parse(value.ToString(ValueFormat, FormatInfo)).Value;
		}

		return value;
	}

	/// <summary>
	/// Checks a <see cref="Format">Formatted</see> putative <see cref="Value"/> against
	/// <see cref="MinValue"/>, <see cref="MaxValue"/> and any extended validation.
	/// </summary>
	/// <param name="value">Proposed value from <see cref="Format"/>ting <see cref="Parse">Parsed</see> <see cref="Input"/>.</param>
	/// <returns>Validity of <see cref="Value"/>.</returns>
	/// <remarks>Derived classes may override this method to extend validation, and the calling <see cref="Update"/> method does
	/// not need to be overridden to perform input-specific error handling.</remarks>
	public virtual bool Validate(decimal value) =>
		!(MinValue > value || MaxValue < value);

	/// <summary>
	/// Formats a <see cref="decimal"/> for display.
	/// </summary>
	/// <param name="value">Value from user or another source.</param>
	/// <returns>Formatted text or <c>null</c></returns>
	/// <remarks>This doesn't apply any <see cref="Format"/>ting.</remarks>
	public virtual string ToString(decimal? value) => value?.ToString(ValueFormat, FormatInfo);

	/// <summary>
	/// Turns <paramref name="text"/> into a putative update.
	/// </summary>
	/// <param name="text">Text from the UI or another source.</param>
	/// <returns>Model update based on <paramref name="text"/>.</returns>
	/// <remarks>This is where special parsing can be done</remarks>
	protected virtual Data GetUpdate(string text) => GetUpdate(Parse(text));

	/// <summary>
	/// Updates the interim user input textto reflect changes from the UI or another source.
	/// This method provides the logic for <see cref="Text"/>.
	/// </summary>
	/// <param name="text">Text from the UI or another source.</param>
	/// <returns>Model update.</returns>
	/// <remarks>This is where special parsing can be done</remarks>
	public Data Update(string text) => Update(GetUpdate(text));

	/// <summary>
	/// Turns <paramref name="input"/> into a putative update.
	/// </summary>
	/// <param name="input">Putative user input value from the UI or another source.</param>
	/// <returns>Model update based on <paramref name="input"/>.</returns>
	protected virtual Data GetUpdate(decimal? input)
	{
		// A null input falls back to DefaultValue, but Input itself stays null, so IsDefaultValue
		// still reports true.
		var value = input ?? DefaultValue;
		// With no input and no default, Value is null and the update is invalid.
		bool isValid = false;
		if (value is decimal v)
		{
			value = Format(v);
			// Validation sees the clamped, rounded and formatted value, not the raw input.
			isValid = Validate(value.Value);
		}

		return new Data
		{
			Input = input,
			Value = value,
			Text = ToString(value),
			IsValid = isValid
		};
	}

	/// <summary>
	/// Updates the underlying <see cref="Input"/> value to reflect changes from the UI or another source.
	/// This method provides the logic for <see cref="Value"/>.
	/// </summary>
	/// <param name="input">Value from the UI or another source.</param>
	/// <returns>Model update.</returns>
	public Data Update(decimal? input) => Update(GetUpdate(input));

	/// <summary>
	/// Publishes an <paramref name="data"/> update.
	/// </summary>
	/// <param name="data">Data to use as the new state.</param>
	/// <returns>Published model update.</returns>
	protected virtual Data Update(Data data)
	{
		// The hook may replace the whole snapshot. A null result throws before any state changes.
		if (OnUpdate is Func<Data, Data> onUpdate)
		{
			data = onUpdate(data);
		}

		if (data is null)
		{
			throw new ArgumentNullException(nameof(data));
		}

		// All fields are written before any notification, so handlers see one consistent state.
		_Input = data.Input;
		_Value = data.Value;
		_IsValid = data.IsValid;

		OnPropertyChanged(nameof(Input));
		OnPropertyChanged(nameof(Value));
		OnPropertyChanged(nameof(IsValid));
		OnPropertyChanged(nameof(IsDefaultValue));
		// _Text is assigned here, so IsDefaultText only changes, and is only notified, when the
		// text changes.
		if (Set(ref _Text, data.Text, nameof(Text)))
		{
			OnPropertyChanged(nameof(IsDefaultText));
		}

		return data;
	}

	/// <summary>
	/// Updates the underlying <see cref="Value"/> and <see cref="Text"/>
	/// to reflect changes in the formatting or validation.
	/// </summary>
	protected void Refresh() => Update(Input);

	/// <summary>
	/// Returns the Text property.
	/// </summary>
	/// <returns>Text.</returns>
	public override string ToString() => Text;
	/// <summary>
	/// A null DecimalText converts to null rather than throwing.
	/// </summary>
	public static implicit operator string(DecimalText dt) => dt?.Text;
	public static implicit operator decimal?(DecimalText dt) => dt?.Value;

	/// <summary>
	/// Conversion to integral values or midpoint rounding.
	/// </summary>
	/// <remarks>This is only applied by <see cref="Format"/>.</remarks>
	public enum RoundingMode
	{
		/// <summary>
		/// ToEven and AwayFromZero only pick the midpoint rule and take effect only with
		/// DecimalPlaces. Truncate, Floor and Ceiling always give integers.
		/// </summary>
		ToEven,
		AwayFromZero,
		Truncate,
		Floor,
		Ceiling
	}

	/// <summary>
	/// Applies <see cref="RoundingMode"/> to an <see cref="Input"/> value.
	/// </summary>
	/// <param name="input">Value to round.</param>
	/// <param name="rounding"></param>
	/// <param name="decimalPlaces"></param>
	/// <returns></returns>
	/// <remarks>This is primarily used by <see cref="Format"/>.</remarks>
	public static decimal Round(decimal input, RoundingMode? rounding = null, int? decimalPlaces = null) =>
		rounding switch
		{
			RoundingMode.Truncate => Truncate(input),
			RoundingMode.Floor => Floor(input),
			RoundingMode.Ceiling => Ceiling(input),
			_ when decimalPlaces is int places =>
				decimal.Round(input, places, rounding == RoundingMode.AwayFromZero ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven),
			_ => input
		};

	/// <summary>
	/// Snapshot of one update. It is passed through OnUpdate before it replaces the fields.
	/// </summary>
	public class Data
	{
		/// <summary>
		/// <see cref="_Text"/> replacement.
		/// </summary>
		public string Text { get; set; }
		/// <summary>
		/// <see cref="_Input"/> replacement.
		/// </summary>
		public decimal? Input { get; set; }
		/// <summary>
		/// <see cref="_Value"/> replacement.
		/// </summary>
		public decimal? Value { get; set; }
		/// <summary>
		/// <see cref="_IsValid"/> replacement.
		/// </summary>
		public bool IsValid { get; set; }

		public override string ToString() => Text;
	}
}
