/*
 * Registers the plugin's config entries and three action buttons in the LethalConfig menu without
 * a compile-time reference to LethalConfig. Register calls Resolve, which finds LethalConfig among
 * the loaded assemblies and caches its types and its AddConfigItem method in static fields. Each
 * Add helper then builds an options object by reflection and fills in Name, Description, Section
 * and RequiresRestart. It wraps the ConfigEntry in the matching item type and passes the item,
 * with this assembly, to AddConfigItem. Button clicks reach private static callbacks, which
 * forward to CorpseMusicController and post the result to chat through Notify.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using TORLEMEX.DieForTheMusic.CorpseMusic;
using UnityEngine;

namespace TORLEMEX.DieForTheMusic
{
    /// <summary>
    /// LethalConfig menu registration through reflection.
    ///
    /// LethalConfig is only a soft dependency, so its API types are not referenced directly.
    /// Registration finds LethalConfigManager.AddConfigItem(BaseConfigItem, Assembly) by name
    /// and registers the config entries. If LethalConfig is absent or version-incompatible,
    /// menu registration is skipped and the config file still works.
    ///
    /// Registered menu items:
    ///   - Enabled -> BoolCheckBoxConfigItem
    ///   - Track -> TextDropDownConfigItem
    ///   - Pause -> GenericButtonConfigItem
    ///   - Test -> GenericButtonConfigItem
    ///   - Reset progress -> GenericButtonConfigItem
    ///   - Mute mic -> BoolCheckBoxConfigItem
    ///   - Local play -> BoolCheckBoxConfigItem
    ///   - Local volume -> FloatSliderConfigItem
    ///   - Uplink volume -> FloatSliderConfigItem
    ///   - Play mode -> TextDropDownConfigItem
    ///   - Language -> TextDropDownConfigItem
    /// </summary>
    internal static class LethalConfigBridge
    {
        // Localized section title shown in the LethalConfig menu.
        private static string SectionTitle => Localization.L("section.corpseMusic");

        /// <summary>
        /// Must run after Awake has bound the ConfigEntry fields. A helper given a null entry skips
        /// that item with a warning instead of throwing.
        /// </summary>
        internal static void Register(string[] tracks)
        {
            try
            {
                // Resolve returns false both when LethalConfig is absent and when AddConfigItem
                // cannot be found. In either case nothing is registered and the count is not
                // logged.
                if (!Resolve()) return;

                // This plugin's own assembly, passed as the second argument to every AddConfigItem
                // call.
                Assembly self = Assembly.GetExecutingAssembly();
                // Counts only the helpers that returned true. For example, if GenericButtonHandler
                // is missing, the 11 calls below log 8.
                int registered = 0;

                if (AddBool(self, DieForTheMusicPlugin.CorpseMusicEnabled, Localization.L("cfg.enabled.name"), Localization.L("cfg.enabled.desc"))) registered++;
                if (AddDropDown(self, DieForTheMusicPlugin.CorpseMusicTrack, Localization.L("cfg.track.name"), Localization.L("cfg.track.desc"), tracks)) registered++;
                // The last argument is the name of a private static method of this class, looked
                // up by reflection in AddButton. If the string no longer matches a method, that
                // button is skipped with a warning.
                if (AddButton(self, Localization.L("btn.pause.name"), Localization.L("btn.pause.desc"), Localization.L("btn.pause.label"), "OnPauseButton")) registered++;
                if (AddButton(self, Localization.L("btn.test.name"), Localization.L("btn.test.desc"), Localization.L("btn.test.label"), "OnPlayTestButton")) registered++;
                if (AddButton(self, Localization.L("btn.clear.name"), Localization.L("btn.clear.desc"), Localization.L("btn.clear.label"), "OnClearProgressButton")) registered++;
                if (AddBool(self, DieForTheMusicPlugin.CorpseMusicMuteMic, Localization.L("cfg.muteMic.name"), Localization.L("cfg.muteMic.desc"))) registered++;
                if (AddBool(self, DieForTheMusicPlugin.CorpseMusicLocalPlay, Localization.L("cfg.localPlay.name"), Localization.L("cfg.localPlay.desc"))) registered++;
                if (AddFloatSlider(self, DieForTheMusicPlugin.CorpseMusicLocalVolume, Localization.L("cfg.localVolume.name"), Localization.L("cfg.localVolume.desc"), 0f, 1f)) registered++;
                if (AddFloatSlider(self, DieForTheMusicPlugin.CorpseMusicUplinkVolume, Localization.L("cfg.uplinkVolume.name"), Localization.L("cfg.uplinkVolume.desc"), 0f, 1f)) registered++;
                // These choices are exactly the two constants that EvaluatePlayToEnd compares
                // ordinally, so any value picked here is recognized.
                if (AddDropDown(self, DieForTheMusicPlugin.CorpseMusicPlayMode, Localization.L("cfg.playMode.name"), Localization.L("cfg.playMode.desc"), new[] {
                    DieForTheMusicPlugin.PlayModePauseOnNewRun,
                    DieForTheMusicPlugin.PlayModePlayToEnd
                })) registered++;
                // Language switch requires a restart because localization is initialized in Awake.
                if (AddDropDown(self, DieForTheMusicPlugin.CorpseMusicLanguage, Localization.L("cfg.language.name"), Localization.L("cfg.language.desc"), Localization.ListAvailableLanguages(), requiresRestart: true)) registered++;

                DieForTheMusicPlugin.Log.LogInfo("[ConfigMenu] Registered " + registered + " UI items with LethalConfig.");
            }
            catch (Exception ex)
            {
                // An exception thrown outside AddItem's own try, such as from an options
                // constructor or CreateDelegate, lands here. It also stops every item after the
                // one that threw.
                DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] LethalConfig registration failed (functionality unaffected): " + ex);
            }
        }

        // ------------------------------------------------------------------
        // Reflection resolution (cached; no assembly reference, no new dependency)
        // ------------------------------------------------------------------

        private static Assembly _lethalConfig;
        /// <summary>
        /// Null after Resolve means LethalConfig cannot be used, and Resolve derives its cached
        /// answer from this field.
        /// </summary>
        private static MethodInfo _addConfigItem;
        private static Type _boolItemType;
        /// <summary>
        /// Resolve accepts either of two type names for the checkbox options.
        /// </summary>
        private static Type _boolOptionsType;
        private static Type _sliderItemType;
        private static Type _sliderOptionsType;
        private static Type _dropDownItemType;
        private static Type _dropDownOptionsType;
        private static Type _buttonItemType;
        /// <summary>
        /// The delegate type nested in GenericButtonOptions; the button callbacks are bound to it
        /// with CreateDelegate.
        /// </summary>
        private static Type _buttonHandlerType;
        /// <summary>
        /// Set on the first call before any outcome is known, so a failed lookup is never retried.
        /// </summary>
        private static bool _resolved;

        /// <summary>Finds LethalConfig and resolves the required type/member handles. Returns false if not installed or incompatible.</summary>
        private static bool Resolve()
        {
            // On later calls, success is read from whether AddConfigItem was found, with no rescan
            // of assemblies.
            if (_resolved) return _addConfigItem != null;
            _resolved = true;

            // Matches by the simple assembly name "LethalConfig", and the first match wins.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly == null) continue;
                AssemblyName name = assembly.GetName();
                if (name.Name == "LethalConfig")
                {
                    _lethalConfig = assembly;
                    break;
                }
            }

            if (_lethalConfig == null)
            {
                DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] LethalConfig not detected; skipping menu registration (config file still works).");
                return false;
            }

            Type manager = _lethalConfig.GetType("LethalConfig.LethalConfigManager");
            if (manager != null)
            {
                // AddConfigItem(BaseConfigItem item, Assembly assembly)
                foreach (MethodInfo m in manager.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Takes the first public static AddConfigItem with exactly two parameters.
                    // Overloads are told apart only by parameter count, not by parameter types.
                    if (m.Name == "AddConfigItem" && m.GetParameters().Length == 2)
                    {
                        _addConfigItem = m;
                        break;
                    }
                }
            }

            if (_addConfigItem == null)
            {
                DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] LethalConfigManager.AddConfigItem(BaseConfigItem, Assembly) not found.");
                return false;
            }

            // Each of these lookups may return null on its own and Resolve still returns true.
            // Every Add helper checks its own types, so only the affected items are skipped.
            _boolItemType = _lethalConfig.GetType("LethalConfig.ConfigItems.BoolCheckBoxConfigItem");
            _boolOptionsType = _lethalConfig.GetType("LethalConfig.ConfigItems.Options.BoolCheckBoxOptions")
                ?? _lethalConfig.GetType("LethalConfig.ConfigItems.Options.CheckBoxOptions");
            _sliderItemType = _lethalConfig.GetType("LethalConfig.ConfigItems.FloatSliderConfigItem");
            _sliderOptionsType = _lethalConfig.GetType("LethalConfig.ConfigItems.Options.FloatSliderOptions");
            _dropDownItemType = _lethalConfig.GetType("LethalConfig.ConfigItems.TextDropDownConfigItem");
            _dropDownOptionsType = _lethalConfig.GetType("LethalConfig.ConfigItems.Options.TextDropDownOptions");
            _buttonItemType = _lethalConfig.GetType("LethalConfig.ConfigItems.GenericButtonConfigItem");
            Type buttonOptions = _lethalConfig.GetType("LethalConfig.ConfigItems.Options.GenericButtonOptions");
            // If GenericButtonOptions is missing, the handler type stays null and all three
            // buttons are skipped.
            _buttonHandlerType = buttonOptions == null ? null : buttonOptions.GetNestedType("GenericButtonHandler", BindingFlags.Public | BindingFlags.NonPublic);
            return true;
        }

        // ------------------------------------------------------------------
        // Registration primitives
        // ------------------------------------------------------------------

        private static bool AddBool(Assembly self, ConfigEntry<bool> entry, string name, string description)
        {
            if (entry == null || _boolItemType == null || _boolOptionsType == null)
            {
                WarnMissing("BoolCheckBoxConfigItem / BoolCheckBoxOptions");
                return false;
            }

            // Options are built with their parameterless constructor before the shared members are
            // assigned.
            object options = Activator.CreateInstance(_boolOptionsType);
            ApplyOptions(options, name, description);
            return AddItem(_boolItemType, new object[] { entry, options }, self);
        }

        private static bool AddFloatSlider(Assembly self, ConfigEntry<float> entry, string name, string description, float min, float max)
        {
            if (entry == null || _sliderItemType == null || _sliderOptionsType == null)
            {
                WarnMissing("FloatSliderConfigItem / FloatSliderOptions");
                return false;
            }

            object options = Activator.CreateInstance(_sliderOptionsType);
            ApplyOptions(options, name, description);
            // Set after ApplyOptions, using the same lookup by exact member name. If the options
            // type has no Min or Max member, the value is dropped without an error.
            SetMember(options, "Min", min);
            SetMember(options, "Max", max);
            return AddItem(_sliderItemType, new object[] { entry, options }, self);
        }

        private static bool AddDropDown(Assembly self, ConfigEntry<string> entry, string name, string description, string[] values, bool requiresRestart = false)
        {
            if (entry == null || _dropDownItemType == null || _dropDownOptionsType == null)
            {
                WarnMissing("TextDropDownConfigItem / TextDropDownOptions");
                return false;
            }

            // A null or empty choice list is replaced by the same no-tracks placeholder Awake
            // uses, so the options constructor never gets an empty array. This also covers an
            // empty language list.
            if (values == null || values.Length == 0) values = new[] { "（未找到可用曲目）" };
            // The array is wrapped in object[] so it reaches the constructor as one argument, not
            // as the argument list itself.
            object options = Activator.CreateInstance(_dropDownOptionsType, new object[] { values });
            ApplyOptions(options, name, description, requiresRestart);
            return AddItem(_dropDownItemType, new object[] { entry, options }, self);
        }

        private static bool AddButton(Assembly self, string name, string description, string buttonText, string handlerName)
        {
            if (_buttonItemType == null || _buttonHandlerType == null)
            {
                WarnMissing("GenericButtonConfigItem / GenericButtonHandler");
                return false;
            }

            // Finds only non-public static methods of this class. CreateDelegate below throws if
            // the method's signature does not fit GenericButtonHandler.
            MethodInfo handler = typeof(LethalConfigBridge).GetMethod(handlerName, BindingFlags.Static | BindingFlags.NonPublic);
            if (handler == null)
            {
                DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Button callback not found: " + handlerName);
                return false;
            }

            Delegate callback = Delegate.CreateDelegate(_buttonHandlerType, handler);
            // Unlike the other items, a button gets no options object: section, name, description,
            // button text and callback are passed positionally to its constructor.
            object buttonItem = Activator.CreateInstance(_buttonItemType, new object[]
            {
                SectionTitle, name, description, buttonText, callback
            });
            // The item built above is passed as builtItem, so AddItem registers that instance and
            // ignores the arguments array.
            return AddItem(_buttonItemType, new object[] { buttonItem }, self, buttonItem);
        }

        /// <summary>
        /// A non-null builtItem is registered as it is; otherwise Activator picks the constructor
        /// that matches arguments. A failure to construct or register is logged with the item
        /// type's name and returns false.
        /// </summary>
        private static bool AddItem(Type itemType, object[] arguments, Assembly self, object builtItem = null)
        {
            try
            {
                object item = builtItem ?? Activator.CreateInstance(itemType, arguments);
                _addConfigItem.Invoke(null, new object[] { item, self });
                return true;
            }
            catch (Exception ex)
            {
                DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Failed to register item (" + itemType.Name + "): " + ex.Message);
                return false;
            }
        }

        private static void WarnMissing(string what)
        {
            DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Missing " + what + "; skipping this item.");
        }

        // ------------------------------------------------------------------
        // General options assignment (cached PropertyInfo / FieldInfo)
        // ------------------------------------------------------------------

        private static readonly Dictionary<string, PropertyInfo> OptionProperties = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are "type full name|member name". Misses are cached too, so repeated lookups on the
        /// same options type skip reflection.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> OptionFields = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Shared by every options-based item. RequiresRestart defaults to false and is true only
        /// for the language drop-down.
        /// </summary>
        private static void ApplyOptions(object options, string name, string description, bool requiresRestart = false)
        {
            SetMember(options, "Name", name);
            SetMember(options, "Description", description);
            SetMember(options, "Section", SectionTitle);
            SetMember(options, "RequiresRestart", requiresRestart);
        }

        /// <summary>
        /// Tries a writable public instance property first, then a public instance field. If
        /// neither exists the value is silently ignored, so an options type without, for example,
        /// RequiresRestart still registers.
        /// </summary>
        private static void SetMember(object target, string member, object value)
        {
            if (target == null) return;

            Type type = target.GetType();
            string key = type.FullName + "|" + member;
            PropertyInfo property;
            // A property cached as null only means the member is not a writable property, so the
            // field cache is checked next.
            if (OptionProperties.TryGetValue(key, out property) && property != null)
            {
                property.SetValue(target, value, null);
                return;
            }

            FieldInfo field;
            // A cached null field means neither member kind exists, so the call returns without
            // setting anything.
            if (OptionFields.TryGetValue(key, out field))
            {
                if (field != null) field.SetValue(target, value);
                return;
            }

            property = type.GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.CanWrite)
            {
                OptionProperties[key] = property;
                property.SetValue(target, value, null);
                return;
            }

            // Recorded before the field lookup, so later calls for this key go straight to the
            // field cache.
            OptionProperties[key] = null;
            field = type.GetField(member, BindingFlags.Public | BindingFlags.Instance);
            OptionFields[key] = field;
            if (field != null) field.SetValue(target, value);
        }

        // ------------------------------------------------------------------
        // Button callbacks
        // ------------------------------------------------------------------

        private static void OnPauseButton()
        {
            // Each callback catches its own exceptions, so a failing click is only logged and
            // nothing is thrown back into the menu's handler.
            try
            {
                var controller = CorpseMusicController.Instance;
                // TogglePause supplies the chat text. With no controller, a localized "no session"
                // message is shown instead.
                string msg = controller != null ? controller.TogglePause() : Localization.L("notify.noSession");
                DieForTheMusicPlugin.Notify(Localization.L("notify.prefix") + msg);
            }
            catch (Exception ex) { DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Pause button error: " + ex.Message); }
        }

        private static void OnPlayTestButton()
        {
            try
            {
                var controller = CorpseMusicController.Instance;
                if (controller == null)
                {
                    DieForTheMusicPlugin.Notify(Localization.L("notify.prefix") + Localization.L("notify.controllerNotReady"));
                    return;
                }
                // The bool result only chooses between the localized started and failed messages.
                bool ok = controller.BeginSession("test play from the config UI", true);
                DieForTheMusicPlugin.Notify(Localization.L("notify.prefix") + (ok ? Localization.L("notify.testStarted") : Localization.L("notify.testFailed")));
            }
            catch (Exception ex) { DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Test-play button error: " + ex.Message); }
        }

        private static void OnClearProgressButton()
        {
            try
            {
                var controller = CorpseMusicController.Instance;
                // ClearProgress returns the text to show. A separate message covers a controller
                // that does not exist yet.
                string msg = controller != null ? controller.ClearProgress() : Localization.L("notify.controllerNotReadyClear");
                DieForTheMusicPlugin.Notify(Localization.L("notify.prefix") + msg);
            }
            catch (Exception ex) { DieForTheMusicPlugin.Log.LogWarning("[ConfigMenu] Reset progress button error: " + ex.Message); }
        }
    }
}
