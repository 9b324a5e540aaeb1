// Stand-in for BepInEx: the plug-in attribute and base class, its logger and an in-memory config file
// (nothing is read from or written to disk).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin : Attribute
	{
		public string Name { get; }

		/// <summary>
		/// The GUID and version are ignored here, whereas BepInEx's attribute keeps both.
		/// </summary>
		public BepInPlugin(string guid, string name, string version)
		{
			Name = name;
		}
	}

	public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		public ConfigFile Config { get; } = new ConfigFile();

		protected BaseUnityPlugin()
		{
			Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
		}
	}
}

namespace BepInEx.Logging
{
	public sealed class ManualLogSource
	{
		public string SourceName { get; }

		public ManualLogSource(string sourceName)
		{
			SourceName = sourceName;
		}

		public void LogInfo(object data) => Log("Info", data);
		public void LogWarning(object data) => Log("Warning", data);
		public void LogError(object data) => Log("Error", data);

		private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
	}
}

namespace BepInEx.Configuration
{
	public sealed record ConfigDefinition(string Section, string Key);

	public sealed class ConfigDescription
	{
		public AcceptableValueBase AcceptableValues { get; }

		/// <summary>
		/// The description text is dropped here, while BepInEx keeps it in Description.
		/// </summary>
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
		{
			AcceptableValues = acceptableValues;
		}
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public T MinValue { get; }
		public T MaxValue { get; }

		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public override object Clamp(object value)
		{
			T given = (T)value;
			return given.CompareTo(MinValue) < 0 ? MinValue : given.CompareTo(MaxValue) > 0 ? MaxValue : given;
		}
	}

	public abstract class ConfigEntryBase
	{
		public ConfigDefinition Definition { get; internal set; }
		public ConfigDescription Description { get; internal set; }
		public abstract Type SettingType { get; }
		public abstract object BoxedValue { get; set; }

		public void SetSerializedValue(string value)
		{
			try
			{
				BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				Console.WriteLine($"[Warning:BepInEx] {Definition.Key}: '{value}' is not a {SettingType.Name} and is ignored");
			}
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T value;

		public override Type SettingType => typeof(T);
		public override object BoxedValue { get => Value; set => Value = (T)value; }

		public T Value
		{
			get => value;
			// No SettingChanged event is raised here, unlike BepInEx, so a change is seen only
			// when Value is read.
			set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
		}
	}

	public sealed class ConfigFile
	{
		private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

		public ICollection<ConfigDefinition> Keys => entries.Keys;
		public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			return Bind(section, key, defaultValue, new ConfigDescription(description));
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			ConfigDefinition definition = new ConfigDefinition(section, key);
			if (!entries.TryGetValue(definition, out ConfigEntryBase entry))
			{
				entry = new ConfigEntry<T> { Definition = definition, Description = configDescription, BoxedValue = defaultValue };
				entries.Add(definition, entry);
			}
			return (ConfigEntry<T>)entry;
		}
	}
}
