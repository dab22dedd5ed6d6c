namespace OblaRo.Data;

using System;
using System.Resources;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using OblaRo.Properties;

/// <summary>Provides an Enum type as an Object for binding purposes.</summary>
public class EnumBindingSourceExtension : MarkupExtension
{
    /// <summary>
    /// Null until assigned; ProvideValue throws if it is still unset.
    /// </summary>
    Type _enumType = null!;

    /// <summary>
    ///   Default Constructor.
    /// </summary>
    public EnumBindingSourceExtension() { }

    /// <summary>
    ///   Convenience Constructor.
    /// </summary>
    public EnumBindingSourceExtension(Type enumType)
    {
        EnumType = enumType;
    }

    /// <summary>
    ///   The Enum Type - if not already set then this constitutes a write operation.
    ///   The value can be optionally wrapped in a Nullable.
    /// </summary>
    /// <exception cref="ArgumentException">
    ///   If Type provided is not an Enum.
    /// </exception>
    public Type EnumType
    {
        get { return _enumType; }
        set
        {
            // Derive actual enum type (if nullable)
            if (value != _enumType && null != value)
            {
                // Assert that the underlying (or actual) is an enum
                if (!(Nullable.GetUnderlyingType(value) ?? value).IsEnum)
                {
                    throw new ArgumentException("Type must be for an Enum.");
                }
            }
            // Update
            _enumType = value;
        }
    }

    /// <summary>
    ///   ProvideValue returns an array of enum values for the type provided
    ///   optionally this is extended to return values for a nullable but will
    ///   also add a null to the list of returned values.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        if (null == _enumType)
        {
            throw new InvalidOperationException("The EnumType must be specified.");
        }

        Type actualEnumType = Nullable.GetUnderlyingType(_enumType) ?? _enumType;
        var enumValues = Enum.GetValues(actualEnumType);

        // A plain enum type returns the values unchanged.
        if (actualEnumType == _enumType)
        {
            return enumValues;
        }

        // Values are copied from index 1, so the array is one longer than the value list; 3 values
        // give length 4.
        var tempArray = Array.CreateInstance(_enumType, enumValues.Length + 1);
        for (int i = 0; i < enumValues.Length; i++)
        {
            tempArray.SetValue(enumValues.GetValue(i), i + 1);
        }
        return tempArray;
    }
}

/// <summary>Provides a WPF attached property resource binding like "{l10n:Resource DeviceName}".</summary>
public class L10nExtension : Binding
{
    /// <summary>
    /// One shared source, so every l10n binding follows the same CurrentCulture.
    /// </summary>
    public static L10n Instance { get; } = new();

    public class ResourceNotFoundException(string key, System.Globalization.CultureInfo culture)
        : Exception
    {
        public string Key { get; } = key;

        public System.Globalization.CultureInfo Culture { get; } = culture;
    }
    public class L10n : ObservableObject
    {
        System.Globalization.CultureInfo? _currentCulture;
        public L10n()
        {
            Resources = Properties.Resources.ResourceManager;
        }

        private ResourceManager Resources { get; }

        public string? this[string key]
        {
            get
            {
                // note: we use the current culture, instead of the thread's culture, because in WPF
                // the 'current culture' is assigned to the thread for threads that are touching the view and that
                // do not have an explicitly assigned culture
                var culture = CurrentCulture;
                // With a null culture, ResourceManager looks the key up with the thread's current
                // UI culture.
                var result = Resources.GetString(key, culture);
                if (result is null)
                {
                    Log.Warning("Resource not found: " + key);
                    // A missing key shows up in the UI as e.g. "##DeviceName##" instead of an
                    // empty string.
                    result = "##" + key + "##";
                }
                return result;
            }
        }

        public System.Globalization.CultureInfo? CurrentCulture
        {
            get => _currentCulture;
            set => Notifier.SetProperty(ref _currentCulture, value);
        }
    }
    /// <summary>
    /// The path "[name]" binds to the L10n indexer with the key as its argument.
    /// </summary>
    public L10nExtension(string name) : base("[" + name + "]")
    {
        Mode = BindingMode.OneWay;
        Source = Instance;
    }
}

/// <summary>
/// Used to 'unset' a datacontext, which WPF doesn't support by default
/// </summary>
public class DataContextExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}

/// <summary>
/// Provides an easy way to refer to the current event sender in a binding expression.
/// </summary>
public class EventSenderExtension : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return this;
    }
}

/// <summary>
/// Convenience methods for dealing with PropertyPaths (and indexers)
/// </summary>
public static class PropertyPathHelpers
{
    private class DependencyTarget : DependencyObject
    {
        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(DependencyTarget));
    }

    /// <summary>
    /// Gets the resultant value of using the specified property path against the given source.
    /// </summary>
    public static object Evaluate(PropertyPath path, object source)
    {
        // A throwaway dependency object lets the WPF binding engine resolve the path, including
        // indexers. A path that can't be resolved leaves Value at its null default.
        var target = new DependencyTarget();
        var binding = new Binding
        {
            Path = path,
            Source = source,
            Mode = BindingMode.OneTime
        };

        BindingOperations.SetBinding(target, DependencyTarget.ValueProperty, binding);

        return target.Value;
    }
}

/// <summary>
/// Provides the ability to reference a MultiBinding as a resource. Unlike when using <see cref="MultiBinding"/> directly,
/// the converters are actually called, allowing them to return resources created in XAML in their Values.
/// 
/// Example usage: <c>{l10n:MultiResource Convert="{StaticResource ResourceKeyConverter}"}</c>
/// </summary>
[ContentProperty("Bindings")]
public class MultiResourceBindingExtension : MarkupExtension
{
    /// <summary>
    /// Pairs the wrapped converter's result with the target property, which arrives as the
    /// converter parameter. ConvertBack throws, so only one-way use works.
    /// </summary>
    private class KeyConverter(IMultiValueConverter converter, object converterParameter) : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return Tuple.Create(converter.Convert(values, typeof(object), converterParameter, culture),
                (DependencyProperty)parameter);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public System.Collections.ObjectModel.Collection<BindingBase> Bindings { get; } = [];

    [System.ComponentModel.DefaultValue(null)]
    public IMultiValueConverter? Converter { get; set; }

    [System.ComponentModel.DefaultValue(null)]
    public object? ConverterParameter { get; set; }

    [System.ComponentModel.DefaultValue(null)]
    [System.ComponentModel.TypeConverter(typeof(System.Windows.CultureInfoIetfLanguageTagConverter))]
    public System.Globalization.CultureInfo? ConverterCulture { get; set; }

    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is not IProvideValueTarget target)
            return null;

        // Inside templates and styles the target is a shared placeholder; returning this defers
        // evaluation until the template is applied to a real element.
        if (target.TargetObject != null && target.TargetObject.GetType().FullName == "System.Windows.SharedDp")
            return this;

        // Without a FrameworkElement dependency property target or a Converter, nothing is bound
        // and the property gets null.
        if (target.TargetObject is not FrameworkElement targetElement || target.TargetProperty is not DependencyProperty targetProperty || Converter is null)
            return null;

        var multibinding = new MultiBinding()
        {
            Converter = new KeyConverter(Converter, ConverterParameter),
            ConverterParameter = targetProperty
        };
        if (ConverterCulture is not null)
            multibinding.ConverterCulture = ConverterCulture;

        foreach (var binding in this.Bindings)
        {
            multibinding.Bindings.Add(binding);
        }

        multibinding.NotifyOnSourceUpdated = true;

        // The binding goes on the helper property, not the target one; the target property rides
        // along as ConverterParameter, and the target itself receives null from here.
        targetElement.SetBinding(ResourceBindingExtension.ResourceBindingKeyHelperProperty, multibinding);

        return null;
    }
}
