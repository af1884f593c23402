/*
 * Wraps an XElement so XML can be read and built without a null check at every step. A missing
 * node is an Element whose inner XElement is null, and IsNull reports this. On such an Element,
 * lookups return more empty Elements or empty lists, getters return null and setters do nothing.
 * As a result, chains like GetElement("a.b").GetValueAsInt() do not throw for absent nodes. Name
 * lookups use the element's default namespace, so a document with an xmlns declaration still
 * matches plain names. The typed getters read the text value and convert it with the Janus.Utils
 * parsers, logging when conversion fails.
 */
using System;
using Crestron.SimplSharp.CrestronXmlLinq;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Janus.Debug;
using Janus.Utils;

namespace Janus.Xml
{
	/// <summary>
	/// You should need this class for all your xml needs
	/// </summary>
	/// <example>
	/// <code>
	/// string xml = @"
	/// <response>
	///     <avadoSensorsInfo>
	/// 	    <sensor>
	/// 		    <name>current</name>
	/// 		    <scaledValue>86</scaledValue>
	/// 		    <unitsOfMeasure>percentage</unitsOfMeasure>
	/// 		    <image>signal_meter_icon_trans</image>
	/// 	    </sensor>
	/// 	    <sensor>
	/// 		    <name>min</name>
	/// 		    <scaledValue>94</scaledValue>
	/// 		    <unitsOfMeasure>percentage</unitsOfMeasure>
	/// 		    <image/>
	/// 	    </sensor>
	/// 	    <sensor>
	/// 		    <name>max</name>
	/// 		    <scaledValue>64</scaledValue>
	/// 		    <unitsOfMeasure>percentage</unitsOfMeasure>
	/// 		    <image/>
	/// 	    </sensor>
	///     </avadoSensorsInfo>
	///     <other>
	///         <key>value</key>
	/// 	    <key2>value2</key2>
	///     </other>
	/// </response>";
	/// 
	/// Element el = Element.Parse (xml);
	/// 
	/// int value = el.GetElement("other.key").GetValueAsInt();
	/// string value2 = el.GetElement ("other.key2").GetValueAsString ();
	/// int scaledValue = el.GetElement ("avadoSensorsInfo.sensor.scaledValue").GetValueAsInt ();
	/// string imageName = el.GetElement ("avadoSensorsInfo.sensor.image").GetValueAsString ();
	/// foreach (Element sensor in el.GetElementList("avadoSensorsInfo.sensor")) {
	///     // call a function
	///	    foreach(Element child in sensor.GetElementList()) {
	///         Console.WriteLine ("" + child);
	///     }
	/// }
	/// // Create some new values
	/// Element newElement = new Element ("NewElement");
	/// newElement.SetValue ("NewInt", 3);
	/// newElement.SetValue ("NewString", "4");
	/// newElement.SetValue ("NewBool", true);
	/// newElement.SetAttribute ("Magic", "Donkey");
	/// 
	/// el.GetElement ("other").Add (newElement);
	/// 
	/// Console.WriteLine ("xml: " +el);
	/// </code>
	/// </example>
	public class Element
	{
		Printer _debug;

		/// <summary>
		/// Leaves _element null; this is the empty Element that lookups return for missing nodes.
		/// </summary>
		public Element() : this(false) 
		{
		}

		public string Name
		{
			get { return _element.Name.ToString(); }
		}
		
		public Element(bool enableDebug) 
		{
			_debug = Manager.CreatePrinter(this);
			
			if( enableDebug )
			{
				_debug.Enable ();
			}
		}
		
		public Element(string key) : this()
		{
			_element = new XElement(key);
		}

		public Element(string key,string value) : this()
		{
			_element = new XElement(key);
			_element.Value = value;
		}

		public Element(string key,bool value) : this()
		{
			_element = new XElement(key);
			// Stores "true" or "false" rather than the "True" or "False" that bool.ToString
			// produces.
			_element.Value = value.ToString().ToLower();
		}

		public Element(string key,List<Element> values ) : this()
		{
			_element = new XElement(key);
			_element.Name = key;
			// values must not be null, because Select is called on it directly.
			_element.Add(values.Select(el => el.GetXElement()).ToList());
		}

		public Element(XElement element): this()
		{
			_element = element;
		}


		/// <summary>
		/// Create an XML Element object gets
		/// created by parsing a string containing XML.
		/// </summary>
		/// <param name="xml">
		/// The string of XML.
		/// </param>
		/// <returns>
		/// An Element object.
		/// </returns>
		public static Element Parse( string xml )
		{
			// XElement.Parse throws on malformed text rather than returning an empty Element, so
			// callers such as UpnpDiscoverer wrap it in try/catch.
			return new Element( XElement.Parse( xml ) );
		}


		/// <summary>
		/// If element is null, returns an empty Element.
		/// Otherwise, attempts to find a descendant of _element
		/// following the dot separated path in fullName.
		/// 
		/// If it is not found, returns an empty Element.
		/// If it is found, returns new Element(XElement).
		/// </summary>
		/// <param name="fullName">A name.</param>
		/// <returns>An Element.</returns>
		public Element GetElement(string fullName)
		{
			if(IsNull())
			{
				return new Element();
			}

			XElement el = null;
			var ns = _element.GetDefaultNamespace();

			// Each dot-separated segment steps one child level down, taking the first matching
			// child. In the class example, "avadoSensorsInfo.sensor.scaledValue" reads 86 from the
			// first sensor. Every segment uses the namespace of this element, and a missing
			// segment returns an empty Element at once.
			foreach (string key in fullName.Split ('.')) 
			{
				if (el == null)
				{
					el = _element.Element(ns + key);
				}
				else
				{
					el = el.Element(ns + key);
				}

				if (el == null)
				{
					return new Element ();
				}
			}

			if (el == null)
			{
				return new Element ();
			}

			return new Element(el);
		}

		/// <summary>
		/// Returns a List of Element objects.
		/// </summary>
		/// <param name="name">A name.</param>
		/// <returns>A list of Element objects.</returns>
		public List<Element> GetElementList(string name)
		{
			if(IsNull())
			{
				return new List<Element>();
			}

			// name is a single child name, not a dotted path, and only direct children are
			// returned; this is how repeated siblings such as every sensor are reached.
			return _element.Elements(_element.GetDefaultNamespace() + name).Select(xElement => new Element(xElement)).ToList();
		}
		
		/// <summary>
		/// Returns a List of Element objects.
		/// </summary>
		/// <returns>A list of Element objects.</returns>
		public List<Element> GetElementList()
		{
			if(IsNull())
			{
				return new List<Element>();
			}

			// Returns every direct child, whatever its name or namespace.
			return _element.Elements().Select(xElement => new Element(xElement)).ToList();
		}

		/// <summary>
		/// If the Element is null, returns null. Otherwise returns
		/// the string value present in the given Xelement.
		/// </summary>
		/// <returns>A value or null</returns>
		private string GetValue()
		{
			if(IsNull())
			{
				_debug.PrintLine("Cannot get value from null");
				return null;
			}

			// XElement.Value joins all descendant text, so an element that has children returns
			// their text run together rather than an empty string.
			return _element.Value;
		}

		/// <summary>
		/// Returns the value as a string.
		/// </summary>
		/// <returns>A string or null.</returns>
		public string GetValueAsString()
		{
			return GetValue();
		}

		/// <summary>
		/// Returns a nullable int.
		/// </summary>
		/// <returns>A nullable int.</returns>
		public int? GetValueAsInt()
		{
			// A missing value and an unparseable one both return null; only the log line tells
			// them apart.
			string val = GetValue();
			
			if(val != null)
			{
				int? number = Janus.Utils.Int.ParseOrNull(val);
				
				if(number == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as int", val);
				}

				return number;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as int");
				return null;
			}
		}

		/// <summary>
		/// Returns a nullable ushort.
		/// </summary>
		/// <returns>A nullable ushort.</returns>
		public ushort? GetValueAsUInt16()
		{
			string val = GetValue();

			if(val != null)
			{
				ushort? number = Janus.Utils.UInt16.ParseOrNull(val);

				if(number == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as uint16", val);
				}

				return number;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as uint16");
				return null;
			}
		}
		
		/// <summary>
		/// Returns a nullable long.
		/// </summary>
		/// <returns>A nullable long.</returns>
		public long? GetValueAsLong()
		{
			string val = GetValue();
			
			if(val != null)
			{
				long? number = Janus.Utils.Long.ParseOrNull(val);
				
				if(number == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as long", val);
				}
				
				return number;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as long");
				return null;
			}
		}
		
		/// <summary>
		/// Returns a nullable bool.
		/// </summary>
		/// <returns>A nullable bool.</returns>
		public bool? GetValueAsBoolean()
		{
			string val = GetValue();
			
			if(val != null)
			{
				bool? boolean = Janus.Utils.Boolean.ParseOrNull(val);
				
				if(boolean == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as bool", val);
				}
				
				return boolean;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as bool");
				return null;
			}
		}

		public string GetAttribute( string attributeKey )
		{
			// A null key returns null without logging, while a missing attribute logs both its key
			// and the element's name.
			if( IsNull() || attributeKey == null )
			{
				return null;
			}

			var att = _element.Attribute(attributeKey);

			if( att == null )
			{
				_debug.PrintLine ("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null");
				return null;
			}

			return att.Value;
		}

		public int? GetAttributeAsInt( string attributeKey )
		{
			// When the attribute is missing, two lines are logged: one from GetAttribute and one
			// here for the null value.
			string val = GetAttribute(attributeKey);
			
			if(val != null)
			{
				int? number = Janus.Utils.Int.ParseOrNull(val);
				
				if(number == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as int", val);
				}
				
				return number;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as int");
				return null;
			}
		}

		public bool? GetAttributeAsBool( string attributeKey )
		{
			string val = GetAttribute(attributeKey);
			
			if(val != null)
			{
				bool? boolean = Janus.Utils.Boolean.ParseOrNull(val);
				
				if(boolean == null)
				{
					_debug.PrintLine("Unable to parse \"{0}\" as bool", val);
				}
				
				return boolean;
			}
			else
			{
				_debug.PrintLine("Unable to parse null as bool");
				return null;
			}
		}

		public void SetAttribute( string key, string value )
		{
			if( IsNull() )
			{
				return;
			}
			
			// As with LINQ to XML in general, a null value removes the attribute instead of
			// setting it.
			_element.SetAttributeValue( key, value );
		}

		
		/// <summary>
		/// Sets the child element key, added when missing, to the value of value.
		/// </summary>
		public void SetValue(string key, Element value)
		{
			if( IsNull() )
			{
				return;
			}

			// Only the text of value is stored, not its children or attributes. An empty value
			// yields null text, which removes the key child, and value itself must not be null.
			_element.SetElementValue(_element.GetDefaultNamespace() + key, value.GetValueAsString());
		}

		public XElement GetXElement ()
		{
			return _element;
		}

		public override string ToString()
		{
			// Serialised through an XDocument so the output is formatted as a document. For an
			// empty Element the null that is added is ignored, and the result is an empty string.
			XDocument doc = new XDocument();
			doc.Add(_element);
			return doc.ToString();
		}

		public void Add(Element el)
		{
			if( IsNull() )
			{
				return;
			}

			// Adding an empty el passes null, which is ignored; el itself must not be null.
			_element.Add(el.GetXElement ());
		}

		public bool IsNull()
		{
			return _element == null;
		}

		private XElement _element;
	}
}
