/*
 * Defines the notice and receipt shapes, JSON helpers built on JavaScriptSerializer, and
 * persistence of Settings. Storage turns Settings into JSON and encrypts it with Windows DPAPI for
 * the current user before writing it to disk, reversing the steps on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ClassSpeaker
{
/// <summary>
/// The field initializers act as defaults, because the serializer keeps them when the JSON omits
/// those members.
/// </summary>
public class Notice { public string id,text,imageUrl,highlights,afterSpeech; public bool voice; public int duration; public long createdAt, expiresAt; public bool test;public string type="text",mode="fullscreen",theme="simple",arrivalPolicy="replace",windowPosition="top-right",tickerPosition="bottom",tickerSpeed="normal"; public int repeats=1; }
public class Receipt { public string noticeId,status,deviceToken,speechError,replacementId,origin; }
public class ApiError : Exception { public int Status; public ApiError(string message,int status):base(message){Status=status;} }
/// <summary>
/// A new installationId is generated on every construction, and a stored value overwrites it on
/// load, so it stays stable once saved.
/// </summary>
public class Settings { public string origin="http://127.0.0.1:4187", installationId=Guid.NewGuid().ToString(), token = "", deviceId="", room="", name=Environment.MachineName, voice="";
    public bool boardVisible=true,boardTopmost=true,boardDesktop=true;
    public int screen=0,rate=0,boardLayoutVersion=0,boardX=0,boardY=0,boardWidth=0,boardHeight=0;
    public BoardData boardData=new BoardData();
    public List<Receipt> pending = new List<Receipt>(); public List<string> handled = new List<string>(); }
public static class Json {
    public static string Write(object value) { return new JavaScriptSerializer().Serialize(value); }
    public static T Read<T>(string value) { return new JavaScriptSerializer().Deserialize<T>(value); }
    /// <summary>
    /// Returns "" for a missing key or a null value.
    /// </summary>
    public static string Get(Dictionary<string, object> d, string key) { object e; return d.TryGetValue(key, out e) && e != null ? e.ToString() : ""; }
}
public class Storage {
    readonly string file;
    public Storage(string dir) { Directory.CreateDirectory(dir); file = Path.Combine(dir, "receiver.dat"); }
    /// <summary>
    /// With no file, defaults are returned. Decryption only works under the Windows account that
    /// saved the file.
    /// </summary>
    public Settings Load() { if (!File.Exists(file)) return new Settings(); return Json.Read<Settings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))); }
    /// <summary>
    /// File.Replace needs an existing target, so the first save moves the temp file instead.
    /// </summary>
    public void Save(Settings settings) { byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(settings)), null, DataProtectionScope.CurrentUser); string tmp = file + ".tmp"; File.WriteAllBytes(tmp, data); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
}
}
