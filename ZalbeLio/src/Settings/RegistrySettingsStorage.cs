/*
 * Persists the public properties of a derived settings class in the Windows registry under
 * SOFTWARE\<application name>, and copies them to or from an XML file. Properties marked Global
 * live in the local-machine hive and the rest in the current user's hive, and each load or save
 * handles the two hives in separate passes. Construction calls ResetSettings and then, unless
 * PreventAutoLoading is set, LoadSettings, which reads both hives and then saves both back.
 * Reflection selects the properties, and the marker attributes at the end of the file decide
 * whether each one is stored, exported, encrypted, stored as binary, renamed, or left out of
 * change detection. Failures on a single property are written to Debug output and that property is
 * skipped.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Reflection;
using System.Xml.Linq;
using ZalbeLio.Helpers;
using ZalbeLio.Extensions;

namespace ZalbeLio.Settings
{
    /// <summary>
    /// Base class for settings objects: a derived class supplies public properties and marker
    /// attributes, and this class finds them by reflection on the runtime type.
    /// </summary>
    [Serializable]
    public class RegistrySettingsStorage
    {
        /// <summary>
        /// Static, so all instances and subclasses share it; each constructor call overwrites it,
        /// and GetSettingsKey then builds every instance's key path from the most recent name.
        /// </summary>
        protected static string MAppName;

        /// <summary>
        /// Should the object NOT automatically be loaded during ctor
        /// </summary>
        public static bool PreventAutoLoading = false;

        /// <summary>
        /// Because this is the base constructor, a derived constructor body runs after the load and
        /// any values it assigns replace the loaded ones.
        /// </summary>
        protected RegistrySettingsStorage(string applicationName)
        {
            MAppName = applicationName;
            // Defaults go in first so that LoadSettings only overwrites properties that have a
            // stored value.
            ResetSettings();
            if (!PreventAutoLoading)
                LoadSettings();
        }

        /// <summary>
        /// Override point for derived classes to assign default property values.
        /// </summary>
        public virtual void ResetSettings()
        {
            // do nothing in our default settings
        }

        /// <summary>
        /// The subkey path is relative to HKEY_CURRENT_USER, or to HKEY_LOCAL_MACHINE when
        /// globalStore is set; the key is opened read-only only to test for it and is closed
        /// straight away.
        /// </summary>
        protected bool SubKeyExist(string subkey, bool globalStore = false)
        {
            var lManagerKey = globalStore ? Registry.LocalMachine : Registry.CurrentUser;
            var subK = lManagerKey.OpenSubKey(subkey);
            if (subK == null)
                return false;
 
            subK.Close();
            return true;
        }

        public bool SettingsValueExist(string aSettingsValue, bool globalStore = false)
        {
            // A missing key and a missing value both give null, so both give false; the key is
            // opened read-only, so this check never creates it.
            return GetSettingsValue(aSettingsValue, globalStore) != null;
        }


        public object GetSettingsValue(string aSettingsValue, bool globalStore = false)
        {

            // readOnly is true, so an absent key yields null here instead of being created.
            var lSettingsKey = GetSettingsKey(globalStore, true);
            if (lSettingsKey == null)
                return null;


            var value = lSettingsKey.GetValue(aSettingsValue, null);
            lSettingsKey.Close();

            return value;
        }

        public void DeleteSettingsValue(string aSettingsValue, bool globalStore = false)
        {

            // Opened writable, which creates the settings key if it does not exist yet.
            var lSettingsKey = GetSettingsKey(globalStore);
            try
            {
                if (lSettingsKey != null)
                    lSettingsKey.DeleteValue(aSettingsValue);
            }
            catch (Exception ex)
            {
                // DeleteValue throws when the value is absent, so deleting a missing value only
                // logs and leaves the key unchanged.
                Debug.WriteLine("COULD NOT DELETE VALUE " + aSettingsValue + " " + ex.Message);
            }
            if (lSettingsKey != null)
                lSettingsKey.Close();

        }
        /// <summary>
        /// Returns an open key the caller must close, or null. An existing key is opened with read
        /// or read-write subtree checks, and a missing key is created only when write access is
        /// asked for. Any exception while opening or creating, such as access denied on the
        /// local-machine hive, becomes null.
        /// </summary>
        public RegistryKey GetSettingsKey(bool globalStore = false, bool readOnly = false)
        {
            // For an application name "App" the path is SOFTWARE\App in the chosen hive.
            var subkey = string.Format(@"SOFTWARE\{0}", MAppName);

            var lRootKey = globalStore ? Registry.LocalMachine : Registry.CurrentUser;

            var lPermissions = RegistryKeyPermissionCheck.ReadWriteSubTree;

            if (readOnly)
                lPermissions = RegistryKeyPermissionCheck.ReadSubTree;



            try
            {
                if (SubKeyExist(subkey, globalStore))
                    return lRootKey.OpenSubKey(subkey, lPermissions);
            }
            catch
            {
                return null; // do not set setings key
            }




            try
            {
                // A read-only request never creates the key, so readers such as GetSettingsValue
                // leave the registry untouched.
                if (!readOnly)
                    return lRootKey.CreateSubKey(subkey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                else
                    return null;

            }
            catch
            {
                return null; // do not set setings key
            }
        }


        /// <summary>
        /// Encodes the text as UTF-8, protects it with DPAPI without extra entropy, and returns
        /// Base64. CurrentUser scope ties the result to the Windows user and LocalMachine scope to
        /// the machine. Only CryptographicException is caught, and it yields an empty string.
        /// </summary>
        public string EncryptUserString(string aString, bool globalScope = false)
        {
            try
            {

                var lScope = DataProtectionScope.CurrentUser;
                if (globalScope)
                    lScope = DataProtectionScope.LocalMachine;


                var lRawText = Encoding.UTF8.GetBytes(aString);

                var lEncryptedData = ProtectedData.Protect(lRawText, null, lScope);

                return Convert.ToBase64String(lEncryptedData);
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }


        }

        /// <summary>
        /// Reverses EncryptUserString; bad Base64, the wrong user or scope, or damaged data all end
        /// in the catch and return an empty string, which callers treat as "no value".
        /// </summary>
        public string DecryptUserString(string aString, bool globalScope = false)
        {
            try
            {
                var lScope = DataProtectionScope.CurrentUser;
                if (globalScope)
                    lScope = DataProtectionScope.LocalMachine;


                var lRawData = Convert.FromBase64String(aString);

                var lDecryptedData = ProtectedData.Unprotect(lRawData, null, lScope);
                return Encoding.UTF8.GetString(lDecryptedData);

            }
            catch
            {

            }

            return string.Empty;

        }

        /// <summary>
        /// Writes &lt;Settings&gt; with one &lt;Setting Name="..."&gt; element per property. Values
        /// are written as held in memory, with no encryption step. Null values and NonExportable
        /// properties are left out, but NonStoreable does not affect export. FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        public void ExportSettings(string outputSettingsFile)
        {
            var lRoot = new XElement("Settings");

            // Requires both getter and setter so that Import can restore what is exported; a
            // property of the object's own type is excluded so the object does not export itself.
            var lPropertyList = GetType().GetProperties().Where(prop => prop.CanRead && prop.CanWrite && prop.PropertyType != GetType());
            foreach (PropertyInfo lProp in lPropertyList)
            {
                try
                {
                    if (Attribute.IsDefined(lProp, typeof(NonExportableAttribute)))
                        continue;
                    var lValue = lProp.GetValue(this, null);
                    if (lValue == null)
                        continue;

                    string lText;
                    // Generic types, or non-primitive types with sequential layout (the default
                    // for C# structs), that are marked serializable go through the Serialize
                    // extension; the resulting XML text is stored as escaped element text, and
                    // everything else uses ToString.
                    if ((lProp.PropertyType.IsGenericType
                        || (lProp.PropertyType.IsLayoutSequential && !lProp.PropertyType.IsPrimitive))
                        && lProp.PropertyType.IsSerializable)
                        lText = lValue.Serialize().ToString();
                    else
                        lText = lValue.ToString();

                    lRoot.Add(new XElement("Setting", new XAttribute("Name", lProp.Name), lText));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT EXPORT SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                }
            }

            using (Stream lOutputFile = File.Open(outputSettingsFile, FileMode.Create))
                lRoot.Save(lOutputFile);
        }

        /// <summary>
        /// File.Open sits outside the try, so a missing or locked file throws to the caller; only
        /// an XML parse failure returns false. Per-property failures are logged and the method
        /// still returns true. Imported values are set on the object only; SaveSettings must be
        /// called to persist them.
        /// </summary>
        public bool ImportSettings(string inputSettingsFile)
        {
            Stream lInputFile = File.Open(inputSettingsFile, FileMode.Open);



            XElement result = null;
            try
            {
                result = XElement.Load(lInputFile);
                lInputFile.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("COULD NOT IMPORT SETTING WITH MESSAGE " + ex.Message);
                lInputFile.Close();
                return false;
            }


            var lPropertyList = GetType().GetProperties().Where(prop => prop.CanRead && prop.CanWrite && prop.PropertyType != GetType());
            foreach (PropertyInfo lProp in lPropertyList)
            {
                try
                {


                    // If the file repeats a name, the first matching element wins; a property with
                    // no element keeps its current value.
                    var lInputProperty = result.Elements("Setting").FirstOrDefault(el => (string)el.Attribute("Name") == lProp.Name);
                    if (lInputProperty == null)
                        continue;

                    if (!Attribute.IsDefined(lProp, typeof(NonExportableAttribute)))
                    {
                        var lStringValue = lInputProperty.Value;
                        object lValue;

                        // Mirrors the export rule. ToString and Convert.ChangeType both use the
                        // current culture, so values such as doubles round-trip only under the
                        // same culture. Enum.Parse accepts the enum member name that ToString
                        // wrote.
                        if ((lProp.PropertyType.IsGenericType
                            || (lProp.PropertyType.IsLayoutSequential && !lProp.PropertyType.IsPrimitive))
                            && lProp.PropertyType.IsSerializable)
                            lValue = XElement.Parse(lStringValue).Deserialize(lProp.PropertyType);
                        else if (!lProp.PropertyType.IsEnum)
                            lValue = Convert.ChangeType(lStringValue, lProp.PropertyType);
                        else
                            lValue = Enum.Parse(lProp.PropertyType, lStringValue);

                        lProp.SetValue(this, lValue, null);
                    }

                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT IMPORT SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name,ex.Message);
                }



            }


            return true;
        }

        /// <summary>
        /// Copies the raw UTF-16 code units without an encoding step: "ab" becomes four bytes, 61
        /// 00 62 00 on a little-endian machine.
        /// </summary>
        private byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;

        }

        /// <summary>
        /// Inverse of GetBytes: two bytes per char, so 4 bytes give a 2-character string.
        /// </summary>
        private string GetString(byte[] bytes)
        {

            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);

            return new string(chars);
        }

        /// <summary>
        /// One pass over one hive: false writes user-scope properties to HKEY_CURRENT_USER, and
        /// true writes Global properties to HKEY_LOCAL_MACHINE. If the key cannot be opened or
        /// created, for example without rights on the machine hive, the pass silently writes
        /// nothing.
        /// </summary>
        private void _saveSettings(bool saveGlobalStore)
        {

            var lSettingsKey = GetSettingsKey(saveGlobalStore,false);
            if (lSettingsKey == null)
                return;

            // Only CanRead is required here, so get-only properties are saved too, although
            // loading later skips them.
            var lPropertyList = GetType().GetProperties().Where(prop => prop.CanRead && prop.PropertyType != GetType());


            foreach (PropertyInfo lProp in lPropertyList)
            {
                try
                {

                    if (Attribute.IsDefined(lProp, typeof(NonStoreableAttribute))) continue;
                    // These two checks split the properties between the passes, so each property
                    // is written to exactly one hive.
                    if (Attribute.IsDefined(lProp, typeof(Global)) && !saveGlobalStore) continue;
                    if (!Attribute.IsDefined(lProp, typeof(Global)) && saveGlobalStore) continue;
                    /* here eumerate custom properties e.g. lProp.Name)*/

                    try
                    {
                        // A null value on the ToString path is stored as an empty string; on the
                        // serialize path a null throws and is logged, and nothing is written.
                        string lValue = string.Empty;
                        var lName = lProp.Name;


                        // The Public_ prefix changes only the registry value name; export and
                        // import use the plain property name.
                        if (Attribute.IsDefined(lProp, typeof(IsPublic))) lName = "Public_" + lName;
                        Debug.WriteLine(lName);

                        if ((lProp.PropertyType.IsGenericType
                            || (lProp.PropertyType.IsLayoutSequential && !lProp.PropertyType.IsPrimitive))
                            && lProp.PropertyType.IsSerializable)
                            lValue = lProp.GetValue(this, null).Serialize().ToString();
                        else if (lProp.GetValue(this, null) != null)
                            lValue = lProp.GetValue(this, null).ToString();



                        // The DPAPI scope follows the hive, so user-hive secrets can be decrypted
                        // only by the same Windows user.
                        if (lProp.Name.StartsWith("ENC_", StringComparison.CurrentCultureIgnoreCase) /* is encrypted*/
                            || Attribute.IsDefined(lProp, typeof(Encrypted)))
                            lValue = EncryptUserString(lValue, saveGlobalStore);

                        // Large values are stored as REG_BINARY holding the UTF-16 bytes (Base64
                        // text if also encrypted); everything else becomes a REG_SZ string.
                        if (Attribute.IsDefined(lProp, typeof(LargeAttribute)))
                            lSettingsKey.SetValue(lName, GetBytes(lValue), RegistryValueKind.Binary);
                        else
                            lSettingsKey.SetValue(lName, lValue);

                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("COULD NOT SAFE SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                    }

                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT SAFE SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                }





            }


            lSettingsKey.Close();

        }
        /// <summary>
        /// Reads one hive into the properties; a missing key means nothing is stored yet and leaves
        /// every property at its current value.
        /// </summary>
        private void _loadSettings(bool loadGlobalStore)
        {
            var lSettingsKey = GetSettingsKey(loadGlobalStore, true);
            if (lSettingsKey == null)
                return;

            // Setter required, because values are assigned back through reflection.
            var lPropertyList = GetType().GetProperties().Where(prop => prop.CanRead && prop.CanWrite && prop.PropertyType != GetType());


            foreach (PropertyInfo lProp in lPropertyList)
            {
                try
                {

                    if (Attribute.IsDefined(lProp, typeof(NonStoreableAttribute))) continue;
                    if (Attribute.IsDefined(lProp, typeof(Global)) && !loadGlobalStore) continue;
                    if (!Attribute.IsDefined(lProp, typeof(Global)) && loadGlobalStore) continue;

                    /* here eumerate custom properties e.g. lProp.Name)*/
                    var lName = lProp.Name;
                    if (Attribute.IsDefined(lProp, typeof(IsPublic))) lName = "Public_" + lName;


                    // A missing non-Large value reads as an empty string and is skipped. A missing
                    // Large value gives null, GetString throws, and the outer catch logs it.
                    // Numeric registry values are read through ToString.
                    var lStringValue = Attribute.IsDefined(lProp, typeof(LargeAttribute)) ? GetString((byte[])lSettingsKey.GetValue(lName)) : lSettingsKey.GetValue(lName, string.Empty).ToString();
                    // An empty stored string looks the same as a missing one, so the property
                    // keeps its reset default.
                    if (string.IsNullOrEmpty(lStringValue))
                        {
                           continue;
                        }


                        if (lProp.Name.StartsWith("ENC_", StringComparison.CurrentCultureIgnoreCase)  /* is encrypted*/
                             || Attribute.IsDefined(lProp, typeof(Encrypted))
                            )
                            lStringValue = DecryptUserString(lStringValue, loadGlobalStore);

                        // Decryption failure returns an empty string, so the property keeps its
                        // default instead of receiving ciphertext.
                        if (string.IsNullOrEmpty(lStringValue))
                            continue;




                        //SUPPORT SERIALIZATION
                        if ((lProp.PropertyType.IsGenericType
                            || (lProp.PropertyType.IsLayoutSequential && !lProp.PropertyType.IsPrimitive))
                            && lProp.PropertyType.IsSerializable)
                        {
                            // Separate catch so a malformed or non-deserializable XML value is
                            // logged once and the loop goes on.
                            try
                            {
                                var lXml = XElement.Parse(lStringValue);

                                var lValue = lXml.Deserialize(lProp.PropertyType);
                                lProp.SetValue(this, lValue, null);


                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("COULD NOT LOAD SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                            }



                        }
                        else if (!lProp.PropertyType.IsEnum)
                            lProp.SetValue(this, Convert.ChangeType(lStringValue, lProp.PropertyType), null);
                        else
                            lProp.SetValue(this, Enum.Parse(lProp.PropertyType, lStringValue), null);

                }
                    catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT LOAD SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                }
            }



            lSettingsKey.Close();

        }

        /// <summary>
        /// The user hive is written first; the global pass does nothing when the machine key cannot
        /// be opened for writing.
        /// </summary>
        public void SaveSettings()
        {
           
            _saveSettings(false /* save private or local store*/ );
            _saveSettings(true /* save global store*/ );
        }

        public void LoadSettings()
        {
     
           /*load private first and global second, so global settings can overwrite private ones */
            _loadSettings(false );
            // Global and user passes touch disjoint properties, so the order only matters for
            // shared side effects such as the static name.
            _loadSettings(true );

            //save some new found settings
            SaveSettings();
        }

        /// <summary>
        /// True only when a readable property with exactly this name (case-sensitive) carries the
        /// attribute type passed as propertyType.
        /// </summary>
        public bool HasPropertyAttribute(string propertyName, Type propertyType)
        {
            var lPropertyList = GetType().GetProperties();
            foreach (PropertyInfo lProp in lPropertyList)
            {
                if (!lProp.CanRead || lProp.PropertyType == GetType()) continue;

                try
                {
                    if (lProp.Name == propertyName && Attribute.IsDefined(lProp, propertyType)) return true;
                  
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT VERIFY SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Compares each property's current text with its stored value and stops at the first
        /// difference. The key is opened writable, so checking can create it. A missing non-Large
        /// value makes ToString throw on null, which is logged and counted as unchanged.
        /// </summary>
        private bool _hasChanges(bool globalScope)
        {
            bool lHasChanges = false;

            var lSettingsKey = GetSettingsKey(globalScope, false);
            if (lSettingsKey == null)
                return false;


            var lPropertyList = GetType().GetProperties().Where(prop => prop.CanRead  && prop.PropertyType != GetType());


            foreach (PropertyInfo lProp in lPropertyList)
            {
                try
                {
                    // IgnoreChanges excludes a property from this check only; it is still saved
                    // and loaded.
                    if (Attribute.IsDefined(lProp, typeof(NonStoreableAttribute)) || Attribute.IsDefined(lProp, typeof(IgnoreChanges))) continue;
                    if (Attribute.IsDefined(lProp, typeof(Global)) && !globalScope) continue;
                    if (!Attribute.IsDefined(lProp, typeof(Global)) && globalScope) continue;
                
                    string lValue = string.Empty;
                    if ((lProp.PropertyType.IsGenericType
                        || (lProp.PropertyType.IsLayoutSequential && !lProp.PropertyType.IsPrimitive))
                        && lProp.PropertyType.IsSerializable)
                        lValue = lProp.GetValue(this, null).Serialize().ToString();
                    else if (lProp.GetValue(this, null) != null)
                        lValue = lProp.GetValue(this, null).ToString();


                    var lPropertyName = lProp.Name;
                    if (Attribute.IsDefined(lProp, typeof(IsPublic))) lPropertyName = "Public_" + lPropertyName;
                  
                    var lCurrentStoredValue = Attribute.IsDefined(lProp, typeof(LargeAttribute)) ? GetString((byte[])lSettingsKey.GetValue(lPropertyName)) : lSettingsKey.GetValue(lPropertyName,null).ToString();

                    // Only non-empty stored text is decrypted; an empty value stays empty and
                    // compares with the current text as is.
                    if ((lProp.Name.StartsWith("ENC_", StringComparison.CurrentCultureIgnoreCase)  /* is encrypted*/
                        || Attribute.IsDefined(lProp, typeof(Encrypted))
                       )
                        && !string.IsNullOrEmpty(lCurrentStoredValue))
                        lCurrentStoredValue = DecryptUserString(lCurrentStoredValue, globalScope);

                    // Ordinal string comparison, so for example "True" and "true" count as a
                    // change.
                    if (lCurrentStoredValue.Equals(lValue))
                        continue;

                    lHasChanges = true;
                    break;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("COULD NOT VERIFY SETTING FOR PROPERTY {0} WITH MESSAGE {1}", lProp.Name, ex.Message);
                }
            }



            lSettingsKey.Close();


            return lHasChanges;
        }
        public bool HasChanges()
        {
            // Short-circuits: the global hive is not checked once the user hive shows a change.
            return _hasChanges(false) || _hasChanges(true);
        }

        public bool CanReadWriteGlobalScope()
        {
            // Asks for a writable machine-hive key, creating it if it is absent, so a true result
            // also leaves the key in place; using disposes it, and a null key gives false.
            using (var lSettingsKey = GetSettingsKey(true, false))
                return lSettingsKey != null;
        }

        public void SetGlobalScopeReadWriteable()
        {
            try
            {
                // Needs the right to change the key's access rules; any failure, including a key
                // that cannot be opened, is only logged.
                using (RegistryKey ourKey = GetSettingsKey(true /* globalScope */, false))
                {
                    // WorldSid is the well-known Everyone group, so read and write access is
                    // granted to every account on the machine.
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    HelperFunctions.SetRegistryKeyAccess(ourKey, everyone, RegistryRights.ReadKey | RegistryRights.WriteKey);

                }
            }
            catch(Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }


 



    }


    /// <summary>
    /// Excludes a property from ExportSettings and ImportSettings; registry storage is unaffected.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NonExportableAttribute : System.Attribute
    {
        public NonExportableAttribute()
        {
        }
    }

    /// <summary>
    /// Excludes a property from registry save, load and change detection; export still includes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NonStoreableAttribute : System.Attribute
    {
        public NonStoreableAttribute()
        {
        }
    }

    /// <summary>
    /// Stores the value as REG_BINARY via GetBytes and reads it back with GetString.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class LargeAttribute : System.Attribute
    {
        public LargeAttribute()
        {
        }
    }

    /// <summary>
    /// Places the property in HKEY_LOCAL_MACHINE and selects LocalMachine DPAPI scope when it is
    /// also encrypted; unmarked properties go to HKEY_CURRENT_USER.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Global : System.Attribute
    {
        public Global()
        {
        }
    }

    /// <summary>
    /// Same effect as an ENC_ prefix on the property name: the value is DPAPI-encrypted in the
    /// registry.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Encrypted : System.Attribute
    {
        public Encrypted()
        {
        }
    }

    /// <summary>
    /// Read only by the change check in _hasChanges.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreChanges : System.Attribute
    {
        public IgnoreChanges()
        {
        }
    }

    /// <summary>
    /// Prefixes the registry value name with "Public_" when saving, loading and checking for
    /// changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IsPublic : System.Attribute
    {
        public IsPublic()
        {
        }
    }

}
