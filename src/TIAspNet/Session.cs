using System.IO;
using System.Web;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TIAspNet
{
/// <summary>
/// Values live with the hosting request as BinaryFormatter bytes, not as object references.
/// </summary>
public sealed class Session
{
	private Request	hostingRequest;

	internal Session(Request hostingRequest)
	{
		this.hostingRequest = hostingRequest;
	}

	///<summary>Get current application session.</summary>  
	public static Session	Current {get{return Request.GetHostingRequest().GetSession();}}

	///<summary>Returns object or null, when object not found or when key is null or empty</summary>  
	public object	this[string key]{
		get{
			return	GetObject(key);
		} 
		set{
			SetObject(key,value);
		}

	}

	///<summary>Returns object or null, when object not found or when key is null or empty</summary>  
	public object GetObject(string key) 
	{
		if ( string.IsNullOrEmpty(key) )
			return null;
		byte[] data;
		if ( ! hostingRequest.SessGetObject(key, out data) )
			return null; 
		// Null or zero-length stored data reads the same as a missing key.
		if ( data == null || data.Length == 0 )
			return null;
		MemoryStream ms=new MemoryStream(data);
		IFormatter bf=new BinaryFormatter();
		// Each read returns a new deserialized copy. Changes to it are kept only by calling
		// SetObject again.
		return bf.Deserialize(ms);
	}

	///<summary>Stores object or deletes stored object when value==null, key must be not null or empty
	/// otherwise nothing is done.
	/// Allowed types of object are values serializable by BinaryFormatter.</summary>  
	public void SetObject(string key, object value) 
	{
		if ( string.IsNullOrEmpty(key) )
			return;
		
		// Null removes the key instead of storing a value.
		if ( value==null )
		{
			SessRemoveObject(key);
			return;
		}

		IFormatter bf=new BinaryFormatter();
		MemoryStream ms=new MemoryStream();

		// A type BinaryFormatter cannot serialize throws here, before anything is stored.
		bf.Serialize(ms,value);

		hostingRequest.SessAddObject(key, ms.ToArray());
	}


	// Clears a key which is used to store an object value in the session.
	///<summary>Clears a key which is used to store an object value in the session.</summary>  
	public void SessRemoveObject(string key)
	{
		// No key check here, unlike SetObject.
		hostingRequest.SessRemoveObject(key);
	}

	// Clears all stored key stored in the session.
	///<summary>Clears all stored key stored in the session.</summary>  
	public void ClearAllObjects()
	{
		hostingRequest.SessClearAllObjects();
	}
}
}
