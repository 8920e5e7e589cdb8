using System;
using System.Collections.Concurrent;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CmnGeneral
{
	/// <summary>
	/// Converts objects to and from XElements with the XmlSerializer.
	/// </summary>
	public static class XmlObjectExtensions
	{
		// An XmlSerializer made with a root override builds a new assembly each time, so they are kept.
		private static readonly ConcurrentDictionary<Tuple<Type, string, string>, XmlSerializer> m_Serializers =
			new ConcurrentDictionary<Tuple<Type, string, string>, XmlSerializer>();

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Serializes the object into an element named as the XmlSerializer names it (the type's name or its
		/// XmlRoot), or rootName when given.
		/// </summary>
		public static XElement ToXElement(this object obj, string rootName = null)
		{
			XmlSerializer serializer = GetSerializer(obj.GetType(), rootName, null);
			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			namespaces.Add("", "");

			XDocument doc = new XDocument();
			using (var writer = doc.CreateWriter())
				serializer.Serialize(writer, obj, namespaces);
			return doc.Root;
		}

		//-------------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Deserializes an element made by ToXElement (or of the same shape) into a T. The element's own name
		/// is taken as the root name, so it does not have to match T's name.
		/// </summary>
		public static T ToObject<T>(this XElement element)
		{
			XmlSerializer serializer = GetSerializer(typeof(T), element.Name.LocalName, element.Name.NamespaceName);
			using (var reader = element.CreateReader())
				return (T)serializer.Deserialize(reader);
		}

		//-------------------------------------------------------------------------------------------------------------
		private static XmlSerializer GetSerializer(Type type, string rootName, string rootNamespace)
		{
			return m_Serializers.GetOrAdd(Tuple.Create(type, rootName, rootNamespace), key =>
				key.Item2 == null
				? new XmlSerializer(key.Item1)
				: new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2) { Namespace = key.Item3 }));
		}
	}
}
