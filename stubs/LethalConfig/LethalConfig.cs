// Stand-in for the LethalConfig mod's in-game menu: it keeps the items that plug-ins register, and a
// player (the example) lists them, sets an entry through its item or presses a button.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    /// <summary>
    /// The calling assembly is ignored, and items are kept in one flat list in the order they are
    /// added, unlike LethalConfig, which groups each item under the mod whose assembly registered
    /// it.
    /// </summary>
    public static class LethalConfigManager
    {
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();

        public static void AddConfigItem(BaseConfigItem configItem, Assembly callingAssembly)
        {
            Items.Add(configItem);
        }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        public string Name;
        public string Description;
        public string Section;
        public bool RequiresRestart;
    }

    public sealed class BoolCheckBoxOptions : BaseOptions { }

    public sealed class FloatSliderOptions : BaseOptions
    {
        public float Min;
        public float Max;
    }

    public sealed class TextDropDownOptions : BaseOptions
    {
        internal readonly string[] Values;

        public TextDropDownOptions(string[] values)
        {
            Values = values;
        }
    }

    public sealed class GenericButtonOptions : BaseOptions
    {
        public delegate void GenericButtonHandler();
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        internal string Section;
        internal string Name;

        // A button is pressed whatever the text; an item with a value takes the text as its new value.
        public abstract void Use(string text);
    }

    public abstract class BaseValueConfigItem<T> : BaseConfigItem
    {
        protected readonly ConfigEntry<T> Entry;

        protected BaseValueConfigItem(ConfigEntry<T> entry, BaseOptions options)
        {
            Entry = entry;
            Section = options.Section;
            Name = options.Name;
        }

        public override void Use(string text)
        {
            if (text == null) throw new ArgumentException(Name + " takes a value.");
            T value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (!Allows(value)) throw new ArgumentException(text + " is not one of the values that " + Name + " takes.");
            Entry.Value = value;
        }

        protected virtual bool Allows(T value) => true;

        protected virtual string Choices => "";

        public override string ToString() => "[" + Section + "] " + Name + " = " + Entry.Value + Choices;
    }

    public sealed class BoolCheckBoxConfigItem : BaseValueConfigItem<bool>
    {
        public BoolCheckBoxConfigItem(ConfigEntry<bool> configEntry, BoolCheckBoxOptions options) : base(configEntry, options) { }
    }

    public sealed class FloatSliderConfigItem : BaseValueConfigItem<float>
    {
        private readonly FloatSliderOptions _options;

        public FloatSliderConfigItem(ConfigEntry<float> configEntry, FloatSliderOptions options) : base(configEntry, options)
        {
            _options = options;
        }

        protected override bool Allows(float value) => value >= _options.Min && value <= _options.Max;

        protected override string Choices => "  (" + _options.Min + " to " + _options.Max + ")";
    }

    public sealed class TextDropDownConfigItem : BaseValueConfigItem<string>
    {
        private readonly string[] _values;

        public TextDropDownConfigItem(ConfigEntry<string> configEntry, TextDropDownOptions options) : base(configEntry, options)
        {
            _values = options.Values;
        }

        protected override bool Allows(string value) => _values.Contains(value);

        protected override string Choices => "  (" + string.Join(" | ", _values) + ")";
    }

    public sealed class GenericButtonConfigItem : BaseConfigItem
    {
        private readonly string _buttonText;
        private readonly GenericButtonOptions.GenericButtonHandler _handler;

        public GenericButtonConfigItem(string section, string name, string description, string buttonText, GenericButtonOptions.GenericButtonHandler buttonHandler)
        {
            Section = section;
            Name = name;
            _buttonText = buttonText;
            _handler = buttonHandler;
        }

        public override void Use(string text) => _handler();

        public override string ToString() => "[" + Section + "] " + Name + "  <" + _buttonText + ">";
    }
}
