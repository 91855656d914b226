/*
 * Converts data-contract objects to and from JSON text with DataContractJsonSerializer, and adds
 * an integrity check for types derived from dataValidityBlob. SecureSerialize sets the blob to a
 * fixed placeholder and serializes the object. It then encrypts that JSON with SimpleAES, hashes
 * the ciphertext with SHA-256, stores the hash string in the blob and serializes again.
 * SecureDeserialize keeps the received blob, restores the placeholder and recomputes the hash the
 * same way, returning the object only on an exact match. Both sides must therefore share the
 * placeholder, the member layout and the same encryption output for equal input.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security.Cryptography;
namespace Core
{
    [System.Runtime.Serialization.DataContract]
    public class dataValidityBlob
    {
        /// <summary>
        /// Not a DataMember, so this public field is left out of the JSON; only the property below
        /// is written, under the key dataValidityBlob.
        /// </summary>
        public String _dataValidityBlob;
        [System.Runtime.Serialization.DataMember(Name = "dataValidityBlob")]
        public String DataValidityBlob
        {
            get { return _dataValidityBlob; }
            set { _dataValidityBlob = value; }
        }
    }

    public class JSONHandler
    {
        public static String Serialize<T>(T obj)
        {
            // Uses the runtime type of obj, not T, so a derived object passed through a base-typed
            // variable keeps its own members.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream memoryStream = new MemoryStream())
            {
                serializer.WriteObject(memoryStream, obj);
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }

        public static String SecureSerialize<T>(T obj)
        {
            dataValidityBlob blobHolder = null;
            // IsSubclassOf is strict: an instance of dataValidityBlob itself fails this test and
            // ends in the ArgumentException below.
            if (obj.GetType().IsSubclassOf(typeof(dataValidityBlob)))
            {
                blobHolder = (dataValidityBlob)(object)obj;
                blobHolder.DataValidityBlob = "THIS IS A TEST";
            }

            String result;
            if (blobHolder != null)
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer.WriteObject(memoryStream, obj);
                    String json = Encoding.UTF8.GetString(memoryStream.ToArray());

                    SimpleAES aes = new SimpleAES();
                    try
                    {
                        String encValidityBlob = aes.EncryptToString(json);
                        SHA256 sha256 = SHA256.Create();
                        byte[] data2hash = Encoding.UTF8.GetBytes(encValidityBlob);
                        byte[] dataHashed = sha256.ComputeHash(data2hash);

                        json = aes.ByteArrToString(dataHashed);
                    }
                    finally
                    {
                        if (aes != null)
                            aes.Dispose();
                    }
  
                  
                    // The hash replaces the placeholder only after the first serialization, so the
                    // hashed JSON never contains its own hash.
                    blobHolder.DataValidityBlob = json;
                }

                //second serialization.
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer = new DataContractJsonSerializer(obj.GetType());
                    serializer.WriteObject(memoryStream, obj);
                    result = Encoding.UTF8.GetString(memoryStream.ToArray());
                }

            }
            else
                throw new System.ArgumentException("Not a subclasss of dataValidityBlob");

            return result;
        }

        public static T Deserialize<T>(String json)
        {
            // Activator.CreateInstance needs a public parameterless constructor. This instance
            // only supplies the type and is replaced by the deserialized object.
            T deserializedObj = (T)Activator.CreateInstance(typeof(T));
            using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                deserializedObj = (T)new DataContractJsonSerializer(deserializedObj.GetType()).ReadObject(memoryStream);
                memoryStream.Close();
                return deserializedObj;
            }
        }

        public static T SecureDeserialize<T>(String json)
        {
            T deserializedObj = (T)Activator.CreateInstance(typeof(T));
            Type cls = deserializedObj.GetType();
            String dValidityBlob = null;

            bool isSubclass = false;
            if(cls.IsSubclassOf(typeof(dataValidityBlob)))
            {
                isSubclass = true;
            }

            if (isSubclass)
            {
                using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
                {
                    deserializedObj = (T)new DataContractJsonSerializer(deserializedObj.GetType()).ReadObject(memoryStream);
                    memoryStream.Close();

                    // The received hash is saved before the placeholder is put back, which
                    // recreates the JSON text that SecureSerialize hashed.
                    dValidityBlob = ((dataValidityBlob)(object)deserializedObj).DataValidityBlob;

                    ((dataValidityBlob)(object)deserializedObj).DataValidityBlob = "THIS IS A TEST";

                    // serializing the object to test the validity of the blob.
                    String newJson = null;
                    using (MemoryStream newMemoryStream = new MemoryStream())
                    {
                        new DataContractJsonSerializer(deserializedObj.GetType()).WriteObject(newMemoryStream, deserializedObj);
                        newJson = Encoding.UTF8.GetString(newMemoryStream.ToArray());
                    }

                    byte[] data = Encoding.UTF8.GetBytes(newJson);
                    String encValidityBlob = String.Empty;
                    using (SimpleAES aes = new SimpleAES())
                    {
                        encValidityBlob = aes.EncryptToString(newJson);
                        SHA256 sha256 = SHA256.Create();
                        data = Encoding.UTF8.GetBytes(encValidityBlob);
                        byte[] hash = sha256.ComputeHash(data);

                        newJson = aes.ByteArrToString(hash);
                    }

                    // A mismatch falls through to the same ArgumentException as a type that is not
                    // a subclass.
                    if (newJson.CompareTo(dValidityBlob) == 0)
                    {
                        return deserializedObj;
                    }
                }
            }

            throw new System.ArgumentException("dataValidityBlob invalid");

        }
    }
}
