using IXVEVO.Models.Core;
using IXVEVO.Models.Core.Interfaces;
using Microsoft.Win32;
using System;
using System.Security;

namespace IXVEVO.DeliveryAndStatus.Desktop.Models.Core
{
	/// <summary>
	/// Wraps one subkey opened at construction. If it could not be opened, the single-argument
	/// getters return false instead of throwing.
	/// </summary>
	public class RegistryKeyValueStore : IDisposableValue
	{
		#region Fields

		/// <summary>
		/// Passed as the default to GetValue so a missing value can be told apart from a stored
		/// one. A stored string equal to this text reads as missing.
		/// </summary>
		private const string VALUE_DOES_NOT_EXIST = "VALUE_DOES_NOT_EXIST";

		public const string HKEY_CURRENT_USER = "HKEY_CURRENT_USER";
		public const string HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";
		public const string HKEY_CLASSES_ROOT = "HKEY_CLASSES_ROOT";
		public const string HKEY_USERS = "HKEY_USERS";

		private RegistryKey _rootKey = null;
		private readonly string _subKey = null;
		private readonly RegistryKeyPermissionCheck _permissions;
		private RegistryKey _registryKey = null;
		private readonly object _lockObj;

		#endregion

		#region Construction / Destruction

		public RegistryKeyValueStore(string rootKey, string subKey, RegistryKeyPermissionCheck permissions)
		{
			Validator.ThrowIfNullOrEmpty(subKey, "subKey");
			_subKey = subKey;
			_permissions = permissions;
			_lockObj = new object();

			switch (rootKey)
			{
				case HKEY_CURRENT_USER: _rootKey = Registry.CurrentUser; break;
				case HKEY_LOCAL_MACHINE: _rootKey = Registry.LocalMachine; break;
				case HKEY_CLASSES_ROOT: _rootKey = Registry.ClassesRoot; break;
				case HKEY_USERS: _rootKey = Registry.Users; break;
				// Only the four names above are accepted; any other root, including null, throws.
				default: throw new ArgumentException(rootKey, "rootKey"); // Not a valid argument
			}

			// The result is ignored, so construction succeeds even when the subkey is missing or
			// access is denied.
			Open();
		}

		/// <summary>
		/// Dispose(false) releases nothing; only Dispose() closes the key.
		/// </summary>
		~RegistryKeyValueStore()
		{
			Dispose(false);
		}

		#endregion

		#region Interface Methods

		/// <summary>
		/// Opens the registry key
		/// </summary>
		/// <returns></returns>
		public bool Open()
		{
			if (_registryKey == null)
			{
				try
				{
					// OpenSubKey returns null for a missing subkey; disposal and security failures
					// are also folded into null, so Open reports false.
					_registryKey = _rootKey.OpenSubKey(_subKey, _permissions);
				}
				catch (ObjectDisposedException)
				{
					_registryKey = null;
				}
				catch (SecurityException)
				{
					_registryKey = null;
				}
			}

			return _registryKey != null;
		}

		/// <summary>
		/// Closes the registry key
		/// </summary>
      public void Close()
      {
         if (_registryKey != null)
         {
            _registryKey.Close();
            _registryKey.Dispose();
			   _registryKey = null;
         }
      }

		/// <summary>
		/// Gets the string value from the registry value.
		/// </summary>
		/// <param name="valueName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool GetValue(string valueName, out string value)
		{
			Validator.ThrowIfNull(valueName, "valueName");

			bool result = false;
			value = string.Empty;

			if (_registryKey != null)
			{
				// A non-string value such as a DWORD gives null here and is reported as not found.
				string val = _registryKey.GetValue(valueName, VALUE_DOES_NOT_EXIST) as string;

				if ((val != null) && (val != VALUE_DOES_NOT_EXIST))
				{
					value = val;
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Gets the integer value from the registry value.
		/// </summary>
		/// <param name="valueName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool GetValue(string valueName, out UInt32 value)
		{
			Validator.ThrowIfNull(valueName, "valueName");

			bool result = false;
			value = 0;

			if (_registryKey != null)
			{
				object val = _registryKey.GetValue(valueName, VALUE_DOES_NOT_EXIST);

				if ((val != null) && !VALUE_DOES_NOT_EXIST.Equals(val))
				{
					// A REG_DWORD comes back as Int32, so 0xFFFFFFFF arrives as -1 and is taken
					// back as its unsigned bits; non-numeric strings throw FormatException.
					value = val is int ? unchecked((uint)(int)val) : Convert.ToUInt32(val);
					result = true;
				}
			}

			return result;
		}

		/// <summary>
		/// Look within a key for a given value name and string value.
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="valueName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool GetValue(string keyName, string valueName, out string value)
		{
			Validator.ThrowIfNull(keyName, "keyName");

			// These overloads read keyName under the root, not the opened subkey. They open it
			// read-only for this call and close it before returning.
			var key = _rootKey.OpenSubKey(keyName);
         value = string.Empty;
			bool result = false;

			if (key != null)
			{
				string val = key.GetValue(valueName, VALUE_DOES_NOT_EXIST) as string;
				// A non-string value such as a DWORD gives null here and is reported as not found.
				if ((val != null) && (val != VALUE_DOES_NOT_EXIST))
				{
					value = val;
					result = true;
				}

				key.Close();
			}

			return result;
		}

		/// <summary>
		/// Look within a key for a given value name.
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="valueName"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool GetValue(string keyName, string valueName, out UInt32 value)
		{
			Validator.ThrowIfNull(keyName, "keyName");

         var key = _rootKey.OpenSubKey(keyName);
			value = 0;
			bool result = false;

			if (key != null)
			{
				try
				{
					// No sentinel is used here: a missing value comes back null and gives false.
					object val = key.GetValue(valueName);
					if (val != null)
					{
						value = val is int ? unchecked((uint)(int)val) : Convert.ToUInt32(val);
						result = true;
					}
				}
				finally
				{
					key.Close();
				}
			}

			return result;
		}

		#endregion
		#region Dispose Pattern

      /// <summary>
      /// Public dispose method as part of the Dispose patten.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Protected property used to avoid race conditions that would cause Dispose() to be called
      /// multiple times.
      /// </summary>
      protected bool Disposed
      {
         get;
         private set;
      }

      /// <summary>
      /// Disposer.
      /// </summary>
      private void Dispose(bool disposing)
      {
         if (Disposed) return;

         lock (_lockObj)
         {
            if (disposing)
            {
               // Root keys from Registry are shared static instances, so only the reference is
               // cleared; the opened subkey is what gets closed.
               _rootKey = null;
               Close();
            }
         }
      }

		#endregion
	}
}
