/*
 * Reads and writes XML property lists made of nested string-keyed dictionaries, lists and scalar
 * values. Loading turns a file or stream into a string. LoadPlistFromString then checks the plist
 * root and its version and hands the top dict to LoadDictFromPlistNode, which recurses with
 * LoadValueFromPlistNode and LoadArrayFromPlistNode. AddKeyValueToDict merges each entry into the
 * caller's dictionary rather than replacing it wholesale. Saving builds a fresh XmlDocument with a
 * plist root and recurses through SaveDictToPlistNode, SaveValueToPlistNode and
 * SaveArrayToPlistNode, which choose element names by runtime type.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Globalization;
 
using System.Collections.Generic; 

using UnityEngine;

public class PropertyListSerializer : MonoBehaviour {
	
	/// <summary>
	/// Thrown when the root's version attribute text differs from the single supported value.
	/// </summary>
	public class WrongVersionException : Exception {
		public WrongVersionException () : base () {}
		public WrongVersionException (string message) : base (message) {}
	}
	
	/// <summary>
	/// Thrown when the structure does not match what the loaders expect, such as a root that is not
	/// plist, a dict entry not starting with key, or an unknown value element.
	/// </summary>
	public class InvalidPropertyListException : Exception {
		public InvalidPropertyListException () : base () {}
		public InvalidPropertyListException (string message) : base (message) {}
    	}

    	// internal class so that the c# can handle being passed null
    	private class ValueObject {
    		/// <summary>
    		/// Set by LoadValueFromPlistNode to a string, number, boolean, date or collection.
    		/// </summary>
    		public object val;
    		public ValueObject (object aVal) {
    			val = aVal;
    		}
    		public ValueObject () {
    		}
    	}
	
	/// <summary>
	/// Checks existence first so that a missing path raises FileNotFoundException with the path in
	/// its message; reading and parsing go through the stream overload.
	/// </summary>
	public static void LoadPlist (string xmlFile, Dictionary<string, object> plist) {
	
		if (!File.Exists (xmlFile)) {
		  throw new FileNotFoundException ("File doesn't exist: " + xmlFile);
		}
		
        FileStream fileStream = new FileStream (xmlFile, FileMode.Open, FileAccess.Read);
        LoadPlist (fileStream, plist);
        fileStream.Close();
	}
	
	/// <summary>
	/// Reads the whole stream into memory as text before parsing; closing the reader also closes
	/// the passed stream.
	/// </summary>
	public static void LoadPlist (Stream stream, Dictionary<string, object> plist) {
	
        if (plist == null) throw new NullReferenceException();
	
		StreamReader streamReader = new StreamReader(stream);
		string xmlString = streamReader.ReadToEnd();
		streamReader.Close();
		
		LoadPlistFromString(xmlString, plist);
	}

	/// <summary>
	/// Entries are merged into the supplied dictionary, so keys already in it survive unless the
	/// document also holds them.
	/// </summary>
	public static void LoadPlistFromString (string str, Dictionary<string, object> plist) {
        if (plist == null) throw new NullReferenceException();
	
		XmlDocument xmlDoc = new XmlDocument();
		// A null resolver stops external DTDs and entities being fetched during parsing.
		xmlDoc.XmlResolver = null;
		xmlDoc.LoadXml (str);
		
		// The root is taken as the last top-level node, so leading nodes such as the XML
		// declaration and a doctype are passed over.
		XmlNode rootNode = xmlDoc.LastChild;
		
		if (rootNode.Name != "plist") {
		   throw new InvalidPropertyListException ();
		}
		
		// The version is compared as exact text: "1.0" passes, "1" fails.
		string versionString = rootNode.Attributes["version"].Value;
		string supportedVersionString = "1.0";
		if (versionString != supportedVersionString) {
		  throw new WrongVersionException("plist version: " + versionString + ", supported version" + supportedVersionString);
		}

		// Only the first child is checked. XmlDocument drops insignificant whitespace by default,
		// so indentation does not count as a child here or in the pairing below.
		XmlNode dictNode = rootNode.FirstChild;
		
		if (dictNode.Name != "dict") {
		   throw new InvalidPropertyListException ();
		}
		
		LoadDictFromPlistNode(dictNode, plist);
	}


	#region plist loading

	private static void LoadDictFromPlistNode (XmlNode node, Dictionary<string, object> dict) {
		if (node == null) throw new NullReferenceException ("Attempted to load a null plist dict node.");
		if (node.Name != "dict") throw new InvalidPropertyListException ("Attempted to load an dict from a non-array node type: " + node + ", " + node.Name);
		if (dict == null) dict = new Dictionary<string, object>();
		// Children are read in pairs: ci must be a key and ci+1 its value. With five children,
		// pairs (0,1) and (2,3) are read, and child 4 is skipped because ci+1 < 5 fails at ci=4.
		for (int i = node.ChildNodes.Count, ci = 0; ci+1 < i; ci+=2) {
			XmlNode keyNode = node.ChildNodes.Item (ci);
			XmlNode valueNode = node.ChildNodes.Item (ci+1);
			if (keyNode.Name == "key") {
				string key = keyNode.InnerText;
				ValueObject vo = new ValueObject();
				LoadValueFromPlistNode(valueNode, vo);
				// Going through AddKeyValueToDict means a repeated key merges with the earlier
				// value instead of throwing from Dictionary.Add.
				AddKeyValueToDict (dict, key, vo);
			} else {
				throw new InvalidPropertyListException ("The plist being loaded may be corrupt.");
			} 
		}
	} 
	
	/// <summary>
	/// Each element name maps to one CLR type. Dates are parsed with the current culture's rules,
	/// data keeps its raw text, and dict or array recurse into a freshly created collection.
	/// </summary>
	private static void LoadValueFromPlistNode (XmlNode node, ValueObject value_) {
		if (node == null) throw new NullReferenceException();
		if (node.Name == "string") {
			value_.val = node.InnerText;
		} else if (node.Name == "integer") {
			// Int32.Parse throws OverflowException outside the 32-bit range, for example
			// 3000000000, and FormatException for non-numeric text.
			value_.val = Int32.Parse (node.InnerText);
		} else if (node.Name == "real") {
			// Invariant culture makes "1.5" parse the same whatever the device's decimal
			// separator; the result is a float.
			value_.val = float.Parse (node.InnerText, CultureInfo.InvariantCulture);
		} else if (node.Name == "date") {
			value_.val = DateTime.Parse (node.InnerText);
		} else if (node.Name == "data") {
			value_.val = node.InnerText;
		} else if (node.Name == "true") {
			value_.val = true;
		} else if (node.Name == "false") {
			value_.val = false;
		} else if (node.Name == "dict") {
			value_.val = new Dictionary<string, object>();
			LoadDictFromPlistNode(node, (Dictionary<string, object>)value_.val);
		} else if (node.Name == "array") {
			value_.val = new List<object>();
			LoadArrayFromPlistNode(node, (List<object>)value_.val);
		} else {
			throw new InvalidPropertyListException ("Attempted to load a value from a non value type node: " + node + ", " + node.Name);
		} 
	}
	
	/// <summary>
	/// Each child becomes one list entry in document order; an unknown child element stops the load
	/// with an exception from LoadValueFromPlistNode.
	/// </summary>
	private static void LoadArrayFromPlistNode (XmlNode node, List<object> array) {
		if (node == null) throw new NullReferenceException();
		if (node.Name != "array") throw new ArgumentException ("Attempted to load an array from a non-array node type: " + node + ", " + node.Name);
		if (array == null) array = new List<object>();
		for (int i = node.ChildNodes.Count, ci = 0; ci < i; ci++) {
			XmlNode valueNode = node.ChildNodes.Item (ci);
			ValueObject vo = new ValueObject();
			LoadValueFromPlistNode (valueNode, vo);
			array.Add (vo.val);
		}
	} 
	
	/// <summary>
	/// Merges one value into dict. A new key is added. An existing key whose value has a different
	/// runtime type is replaced with a warning. Matching dictionaries merge key by key, matching
	/// lists are appended to, and other matching types are overwritten. For example, existing
	/// {"a":[1]} merged with {"a":[2]} gives {"a":[1,2]}.
	/// </summary>
	private static void AddKeyValueToDict (Dictionary<string, object> dict, string key, ValueObject value_) {
		if (dict == null) throw new NullReferenceException();
		// Empty keys are rejected, so a plist containing an empty key element throws
		// ArgumentException during load.
		if (key == null || key == string.Empty || value_ == null) throw new ArgumentException ("Invalid arguments");
		if (!dict.ContainsKey (key)) {
			dict.Add (key, value_.val);
		} else {
			// Exact runtime types are compared, so an int and a float under the same key count as
			// a mismatch.
			if (value_.val.GetType() != dict[key].GetType()) {
				Debug.LogWarning (
					"Value type mismatch for overlapping key (will replace old value with new one): " + 
					value_.val + ", " + dict[key] + ", " + key);
				dict[key] = value_.val;
			} else {
				if (value_.val is Dictionary<string, object>) {
					Dictionary<string, object> kvpairs = (Dictionary<string, object>)value_.val;
					foreach (string kvkey in kvpairs.Keys) {
						Dictionary<string, object> dictReceiver = (Dictionary<string, object>)dict[key];
						// Nested entries re-enter this method, so deeper collisions follow the
						// same rules.
						AddKeyValueToDict(dictReceiver, kvkey, new ValueObject(kvpairs[kvkey]));
					}
				}
				else if (value_.val is List<object>) {
					List<object> arrSrc = (List<object>) value_.val;
					foreach (object src in arrSrc) {
						List<object> arrRcv = (List<object>)dict[key];
						// Items are appended without deduplication, so merging the same list twice
						// doubles it.
						arrRcv.Add(src);
					}
				}
				else {
					dict[key] = value_.val;
				}
			}
		}
	}
		
	#endregion

		
	#region plist writing
	
	/// <summary>
	/// Overwrites the target file and writes UTF-8; the plist dictionary becomes the single dict
	/// child of the root.
	/// </summary>
	public static void SavePlistToFile (string xmlFile, Dictionary<string, object> plist) {
      if (plist == null) throw new NullReferenceException();
	
      XmlDocument xmlDoc = new XmlDocument();
      XmlDeclaration xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null); 
      XmlNode rootNode = xmlDoc.CreateNode(XmlNodeType.Element, "plist", null); 
      XmlAttribute versionNodeAttr = xmlDoc.CreateAttribute("version");
      versionNodeAttr.Value = "1.0";
      rootNode.Attributes.Append(versionNodeAttr);
      
      xmlDoc.PrependChild(xmlDeclaration); 
      xmlDoc.AppendChild(rootNode); 
      
      SaveDictToPlistNode(rootNode, plist);
      
      // Encoding.UTF8 makes the writer emit a byte order mark at the start of the file.
      StreamWriter streamWriter = new StreamWriter(xmlFile, false, Encoding.UTF8);
      xmlDoc.Save(streamWriter);
      streamWriter.Close();
    }

	/// <summary>
	/// Writes a key element followed by its value element for each entry, giving the alternating
	/// layout that LoadDictFromPlistNode reads back in pairs.
	/// </summary>
	private static void SaveDictToPlistNode (XmlNode node, Dictionary<string, object> dict) {
		if (node == null) throw new NullReferenceException ();
		XmlNode dictNode = node.OwnerDocument.CreateNode (XmlNodeType.Element, "dict", null);
			node.AppendChild(dictNode);
		if (dict == null) throw new NullReferenceException ();
		foreach (string key in dict.Keys) {
			XmlElement keyNode = node.OwnerDocument.CreateElement ("key");
				keyNode.InnerText = key;
				dictNode.AppendChild (keyNode);
			SaveValueToPlistNode (dictNode, dict [key]);
		}
	} 
	
	/// <summary>
	/// Branches are tested in a fixed order. Strings, integers and unmatched types share the
	/// ToString call at the end, while the other branches set their own content and return early.
	/// An unlisted type such as byte or uint is written as a data element holding its ToString
	/// text.
	/// </summary>
	private static void SaveValueToPlistNode (XmlNode node, object value_) {
		XmlNode valNode;
    	if (value_ is string) {
    		valNode = node.OwnerDocument.CreateElement ("string");
    	} else if (IsInteger (value_)) {
    		valNode = node.OwnerDocument.CreateElement ("integer");
    	} else if (IsDecimal (value_)) {
    		valNode = node.OwnerDocument.CreateElement ("real");
    		// Invariant formatting writes "1.5" rather than "1,5" on comma-decimal cultures,
    		// matching the invariant parse on load.
    		valNode.InnerText = ((IFormattable)value_).ToString (null, CultureInfo.InvariantCulture);
    		node.AppendChild (valNode);
    		return;
    	} else if (value_ is DateTime) {
    		valNode = node.OwnerDocument.CreateElement ("date");
    		// Written in UTC with the round-trip "o" format, so the text ends in Z with seven
    		// fractional-second digits.
    		valNode.InnerText = ((DateTime)value_).ToUniversalTime().ToString("o");
    		node.AppendChild (valNode);
    		return;
    	} else if (value_ is bool) {
    		// Booleans become empty true or false elements, which the loader matches by name
    		// alone.
    		if (((bool)value_) == true)
    			valNode = node.OwnerDocument.CreateElement ("true");
    		else
    			valNode = node.OwnerDocument.CreateElement ("false");
    		node.AppendChild (valNode);
    		return;
    	} else if (value_ is Dictionary<string, object>) {
    		// Nested collections append their own container element directly under node.
    		SaveDictToPlistNode (node, (Dictionary<string, object>) value_);
    		return;
    	} else if (value_ is List<object>) {
    		SaveArrayToPlistNode (node, (List<object>) value_);
    		return;
    	} else {
    		valNode = node.OwnerDocument.CreateElement ("data");
    	}	
    	valNode.InnerText = value_.ToString ();
    	node.AppendChild (valNode);
	} 
	
	/// <summary>
	/// Writes one value element per item in list order, which LoadArrayFromPlistNode reads back in
	/// the same order.
	/// </summary>
	private static void SaveArrayToPlistNode (XmlNode node, List<object> array) {
		XmlNode arrayNode = node.OwnerDocument.CreateElement ("array"); 
			node.AppendChild (arrayNode);
		foreach (object val in array) {
			SaveValueToPlistNode (arrayNode, val);
		}
	}

	#endregion
	
	#region boxing

	/// <summary>
	/// These are written as real and read back as float.
	/// </summary>
	private static bool IsDecimal (object num) {
	  return num is float || 
	  	num is double ||
	  	num is decimal;
	}
	
	/// <summary>
	/// These are written as integer and read back as Int32.
	/// </summary>
	private static bool IsInteger (object num) {
	  return num is short || 
	  	num is int ||
	  	num is long;
	}
	
		
	#endregion 
}
