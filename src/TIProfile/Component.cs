/*
 * Holds one named entry of a Section as BinaryFormatter bytes, with a flag that tells whether the
 * bytes differ from what was loaded. Every constructor adds the component to the section's list.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TIProfile
{
	//---------------------------------------------------------

	internal class Component
	{
		internal	string		name;
		internal	byte[]		data;
		internal	bool		modified;

		private		Section		section;

		internal Component(Section section, string name, byte[] data)
		{
			this.section=section;
			this.name=name;
			this.data=data;
			section.list.Add(this);

			modified = false;
		}

		internal Component(Section section, string name, object obj)
		{
			this.name=name;
			SetObject(obj);
			section.list.Add(this);

			modified = true;
		}

		internal object GetObject()
		{
			if ( data == null || data.Length == 0 )
				return null;
			MemoryStream ms=new MemoryStream(data);
			IFormatter bf=new BinaryFormatter();
			return bf.Deserialize(ms);
		}

		internal void SetObject(object value)
		{
			IFormatter bf=new BinaryFormatter();
			MemoryStream ms=new MemoryStream();
			bf.Serialize(ms,value);
			if ( data != null )
			{
				byte[] newData = ms.ToArray();
				// Once modified is true it stays true. Otherwise it turns true only if the new
				// bytes differ, so storing an equal value that serializes identically leaves a
				// loaded component unmodified.
				modified = modified || !newData.SequenceEqual(data);
				data = newData;
			}
			else
			{
				data = ms.ToArray();
				modified = true;
			}
		}
	}
}
