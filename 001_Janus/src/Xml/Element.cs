/*
 * Wraps an XElement so XML can be navigated without null checks: an Element with no wrapped
 * XElement answers lookups with further empty Elements, empty lists or null values instead of
 * throwing. GetElement walks dot-separated paths in the document's default namespace, and the
 * typed getters read text through the Janus.Utils ParseOrNull helpers, logging each value they
 * cannot convert at debug level. Constructors build new elements from a key with a string, bool or
 * child-list value, and Add and SetAttribute change the wrapped element only when one exists.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;
using System.Collections.Generic;
using System.Linq;

namespace Janus.Xml
{
	class Element
	{
		/// <summary>
		/// One logger, named after the class, is shared by every instance.
		/// </summary>
		protected static readonly Debug.Debug DBG = new Debug.Debug(typeof(Element).FullName);

        private XElement _element;

		/// <summary>
		/// Produces an empty Element whose IsNull is true; the keyed constructors chain here and
		/// then assign the wrapped XElement.
		/// </summary>
		public Element() : this(false){}

        /// <summary>
        /// Needs a wrapped element: on an empty Element _element is null and reading Name throws
        /// NullReferenceException.
        /// </summary>
        public string Name { get { return _element.Name.ToString(); } }

        public Element(bool enableDebug)
		{

		}

        public Element(string key)
            : this()
        {
            this._element = new XElement(key);
        }

        public Element(string key, string value)
            : this()
        { 
            this._element = new XElement(key);
            this._element.Value = value;
        }

        public Element(string key, bool value)
            : this()
        { 
            this._element = new XElement(key);
            // The bool is written as lowercase "true" or "false", the spelling XML Schema uses for
            // booleans.
            this._element.Value = value.ToString().ToLower();
        }

        public Element(string key, List<Element> values)
            : this()
        {
            this._element = new XElement(key);
            this._element.Name = key;
            // Each child contributes its wrapped XElement, so the children become nested elements
            // under key.
            this._element.Add(values.Select(el => el.GetXElement()).ToList());
        }

		public Element(XElement element)
			: this()
		{
			_element = element;
		}

		public static Element Parse(string xml)
		{
            // Throws when the text is not well-formed XML rather than returning an empty Element.
            return new Element(XElement.Parse(xml));
		}

		/// <summary>
		/// Returns the element at the given dot-separated path, or an empty element
		/// if it does not exist.
		/// </summary>
		/// <param name="fullName"></param>
		/// <returns></returns>
		public Element GetElement(string fullName)
		{
			if(this.IsNull())
			{
				return new Element();
			}

			XElement el = null;

			// Every path segment is qualified with the root's default namespace, so "network.ip"
			// finds <ip> under <network> even when the document declares xmlns.
			XNamespace def_ns = _element.GetDefaultNamespace();

			foreach (var nodeName in fullName.Split('.'))
			{
                if (el == null)
                {
                    el = _element.Element(def_ns + nodeName);
                }
                else
                {
                    el = el.Element(def_ns + nodeName);
                }
			}
            
            // An empty Element is returned instead of null so that calls such as
            // GetElement(...).GetValueAsInt() can be chained without null checks.
            if(el == null)
            {
                return new Element();
            }

            return new Element(el);
		}

        public List<Element> GetElementList(string name)
        {
            if (this.IsNull())
            {
                return new List<Element>();
            }

            // The name is used as given, without the default namespace that GetElement adds.
            return _element.Elements(name).Select(xElement => new Element(xElement)).ToList();
        }

        public List<Element> GetElementList()
        {
            if (this.IsNull())
            {
                return new List<Element>();
            }

            return _element.Elements().Select(xElement => new Element(xElement)).ToList();
        }

		/// <summary>
		/// Returns null for an empty Element; otherwise XElement.Value, which joins the text of all
		/// descendant nodes.
		/// </summary>
		private string GetValue()
		{
			if (this.IsNull())
			{
				DBG.d("Cannot get value from null");
				return null;
			}
			return _element.Value;
		}

		public string GetValueAsString()
		{
			return GetValue();
		}

		public int? GetValueAsInt()
		{
			var strVal = GetValue();

            if (strVal != null)
            {
                // A null from the parser is logged and passed on, so callers receive null both for
                // a missing element and for unparseable text.
                var intVal = Janus.Utils.Int.ParseOrNull(strVal);

                if (!intVal.HasValue)
                {
                    DBG.d("Unable to parse \"" + strVal + "\" as int");
                }

                return intVal;
            }
            else
            {
                DBG.d("Unable to parse null as int");
                return null;
            }
		}

        public ushort? GetValueAsUInt16()
        {
            var strVal = GetValue();

            if (strVal != null)
            {
                var uintVal = Janus.Utils.UInt16.ParseOrNull(strVal);

                if (!uintVal.HasValue)
                {
                    DBG.d("Unable to parse \"" + strVal + "\" as uint16");
                }

                return uintVal;
            }
            else
            {
                DBG.d("Unable to parse null as uint16");
                return null;
            }
        }

		public long? GetValueAsLong()
		{
			var strVal = GetValue();

			if (strVal != null)
			{
			    var longVal = Janus.Utils.Long.ParseOrNull(strVal);

			    if (!longVal.HasValue)
			    {
			        DBG.d("Unable to parse \"" + strVal + "\" as long");
			    }

			    return longVal;
			}
			else
			{
			    DBG.d("Unable to parse null as long");
			    return null;
			}
		}

		public bool? GetValueAsBoolean()
		{
			var strVal = GetValue();

		    if (strVal != null)
		    {
		        var boolVal = Janus.Utils.Boolean.ParseOrNull(strVal);

		        if (!boolVal.HasValue)
		        {
		            DBG.d("Unable to parse \"" + strVal + "\" as bool");
		        }

		        return boolVal;
		    }

		    DBG.d("Unable to parse null as bool");
		    return null;
		}

		public string GetAttribute(string attributeKey)
		{
			// Returns null for an empty Element, a null key or a missing attribute, and logs only
			// the missing-attribute case.
			if(!IsNull() && attributeKey != null)
			{
				var attrVal = _element.Attribute(attributeKey);

				if(attrVal == null)
				{
					DBG.d(String.Format("Unable to get attribute \"{0}\" from element \"{1}\"", attributeKey, Name ?? "null"));
					return null;
				}

				return attrVal.Value;

			}
			return null;
		}

        public int? GetAttributeAsInt(string attributeKey)
        {
            var strVal = GetAttribute(attributeKey);

            if (strVal != null)
            {
                var val = Janus.Utils.Int.ParseOrNull(strVal);

                if (!val.HasValue)
                {
                    DBG.d("Unable to parse \"" + strVal + "\" as int");
                }

                return val;
            }
            else
            {
                DBG.d("Unable to parse null as int");
                return null;
            }
        }

        public bool? GetAttributeAsBool(string attributeKey)
        {
            var strVal = GetAttribute(attributeKey);

            if (strVal != null)
            {
                var val = Janus.Utils.Boolean.ParseOrNull(strVal);

                if (!val.HasValue)
                {
                    DBG.d("Unable to parse \"" + strVal + "\" as bool");
                }

                return val;
            }
            else
            {
                DBG.d("Unable to parse null as bool");
                return null;
            }
        }

        public void SetAttribute(string key, string value)
        {
           // Has no effect on an empty Element.
           if(!IsNull())
            {
                // An attribute that is already there gets the new value.
                _element.SetAttributeValue(key, value);
            }
        }

        public void SetValue(string key, Element value)
        {
            
        }

        public XElement GetXElement()
        {
            return _element;
        }

		public override string ToString()
		{
            // Formats the element by placing it in a new XDocument and returning that document's
            // text.
            XDocument dox = new XDocument();
            dox.Add(this._element);
            return dox.ToString();
		}

        public void Add(Element el)
        {
            // The child is added only when this Element wraps an XElement; on an empty Element the
            // call is ignored.
            if (!IsNull())
            {
                _element.Add(el.GetXElement());
            }
        }

        public bool IsNull()
        {
            // True for Elements made by the parameterless or bool constructor and for the empty
            // results of failed lookups.
            return _element == null;
        }
	}
}
