/*
 * Wraps a message string and a payload of type T in one JSON envelope using
 * DataContractJsonSerializer: Parse reads the envelope from a UTF-8 string or raw bytes, and
 * ToJson writes it. The class has no DataContract attribute, so its public message and data fields
 * are serialized, and knowns names the concrete types the payload may hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PMS105CL
{
	public class Serializer<T>
	{
		/// <summary>
		/// A shared default knowns list; it is static, so it is never written to JSON itself.
		/// </summary>
		public static List<Type> typesList = new List<Type>
        {
			typeof(D16ScreenConfig),
            typeof(DispenserConfig),
            typeof(PMSConfigs),
			typeof(ClientConfig)
		};
		public string message;

		public T data;

		public static Serializer<T> Parse(string jsonStr, List<Type> knowns)
		{
			MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr));
			memoryStream.Position = 0L;
			DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Serializer<T>), knowns);
			return (Serializer<T>)dataContractJsonSerializer.ReadObject(memoryStream);
		}

		public static Serializer<T> Parse(byte[] jsonBytes, List<Type> knowns)
		{
			MemoryStream stream = new MemoryStream(jsonBytes);
			stream.Position = 0L;
			DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Serializer<T>), knowns);
			return (Serializer<T>)dataContractJsonSerializer.ReadObject(stream);
		}

		public string ToJson(List<Type> knowns)
		{
			MemoryStream memoryStream = new MemoryStream();
			DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(Serializer<T>), knowns);
			dataContractJsonSerializer.WriteObject(memoryStream, this);
			memoryStream.Position = 0L;
			// StreamReader defaults to UTF-8, matching the serializer's output.
			return new StreamReader(memoryStream).ReadToEnd();
		}
	}
}
