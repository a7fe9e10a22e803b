using System.IO;

namespace Bismuth.Framework.Xml
{
	/// <summary>
	/// Reads and writes one object of type T as an XML file.
	/// </summary>
	public class XmlSerializer<T>
	{
		private readonly System.Xml.Serialization.XmlSerializer _serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));

		public T Load(string path)
		{
			using (Stream stream = File.OpenRead(path))
			{
				return (T)this._serializer.Deserialize(stream);
			}
		}

		public void Save(string path, T value)
		{
			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			using (Stream stream = File.Create(path))
			{
				this._serializer.Serialize(stream, value);
			}
		}
	}
}
