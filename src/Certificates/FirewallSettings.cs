/*
 * Holds proxy connection settings, two small name/value holders and a parser for "name=value"
 * lists. FirewallSettings rejects most changes while SetConnected(true) is in effect, derives a
 * default port from the proxy type and rebuilds a Base64 "user:password" authorization whenever
 * the user name or password changes. NameValuePair.ParseList splits text into pairs with quote
 * handling; when a name marks a continuation with '*', MergeContinuations groups the pieces by
 * base name, orders them and decodes the joined value with DecodeExtendedValue.
 */
using System;
namespace Certificates{internal class FirewallSettings : CloneableObject{
			public const int FirewallStateError=211;
		public const int ProxyNone=0;
		public const int ProxyHttp=1;
		public const int ProxySocks4=2;
		public const int ProxySocks4a=3;
		public const int ProxySocks5=4;
		public const int ProxyTunnel=5;
		public const int ProxyEight=8;
		public const int ProxyCustom=10;
		public const int ProxyNtlm=7;
		private bool _connected;
		private int _port;
		private int _firewallType;
		private bool _autoDetect;
		private bool _authorizationEnabled;
		private string _authorization="";
		private string _host="";
		private string _password="";
		private string _userName="";
		private string _realm="";
		private string _workstation="";
		private bool _bypassLocal=true;
		public FirewallSettings(){}
		/// <summary>
		/// The port is set before the type so that a port of 0 is replaced by SetFirewallType's
		/// default; the password and user name setters each rebuild the authorization.
		/// </summary>
		public FirewallSettings(string host,string password,int port,int firewallType,string userName){SetHost(host);
		SetPassword(password);SetPort(port);SetFirewallType(firewallType);SetUserName(userName);}
		public string GetAuthorization(){return _authorization;}
		public string GetHost(){return _host;}
		public string GetPassword(){return _password;}
		public int GetPort(){return _port;}
		public int GetFirewallType(){return _firewallType;}
		public string GetUserName(){return _userName;}
		public bool IsConnected(){return _connected;}
		public bool GetAutoDetect(){return _autoDetect;}
		public bool IsAuthorizationEnabled(){return _authorizationEnabled;}
		public String GetRealm(){return _realm;}
		public String GetWorkstation(){return _workstation;}
		/// <summary>
		/// A value set here is replaced by the computed one on the next SetUserName or SetPassword
		/// call.
		/// </summary>
		public void SetAuthorization(string authorization){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Authorization while connected.");
		}_authorization=authorization!=null?authorization: "";}
		public void SetHost(string host){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Host while connected.");}
		_host=host!=null?host: "";}
		public void SetPassword(string password){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Password while connected.");
		}_password=password!=null?password: "";UpdateAuthorization();}
		public void SetPort(int port){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Port while connected.");
		}_port=port;}
		/// <summary>
		/// Example: with port 0, ProxyHttp gives port 80 and any other type except ProxyNone gives
		/// 1080; a non-zero port is kept, and a later SetPort overrides the default.
		/// </summary>
		public void SetFirewallType(int firewallType){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Type while connected.");
		}_firewallType=firewallType;if(_port==0&&firewallType!=ProxyNone){_port=firewallType==ProxyHttp?80:1080;}}
		public void SetUserName(string userName){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall User while connected.");}
		_userName=userName!=null?userName: "";UpdateAuthorization();}
		public void SetAutoDetect(bool autoDetect){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall AutoDetect while connected.");
		}_autoDetect=autoDetect;}
		/// <summary>
		/// Unlike the setters above, this one and the realm, workstation, bypass and connected
		/// setters do not check _connected.
		/// </summary>
		public void SetAuthorizationEnabled(bool authorizationEnabled){_authorizationEnabled=authorizationEnabled;}
		public void SetRealm(string realm){_realm=realm;}
		public void SetWorkstation(string workstation){_workstation=workstation;}
		/// <summary>
		/// Both empty gives an empty authorization; otherwise the encoded text is "user:password",
		/// so user "u" with an empty password encodes "u:".
		/// </summary>
		private void UpdateAuthorization(){if(_userName.Length==0&&_password.Length==0){_authorization="";return;}Base64 encoder=new Base64(null,new object());
		encoder.SetFormat(1);encoder.SetMaxLineLength(65535);encoder.SetInput(ByteArrayHelper.GetBytes(_userName+":"+_password));
		// An encode failure is ignored and the authorization becomes whatever output the encoder
		// holds.
		try{encoder.Encode(2);}catch(CngException ex){}
		_authorization=ByteArrayHelper.GetString(encoder.GetOutput());}
		public bool GetBypassLocal(){return _bypassLocal;}
		public void SetBypassLocal(bool bypassLocal){_bypassLocal=bypassLocal;}
		public void SetConnected(bool connected){_connected=connected;}
		/// <summary>
		/// _connected and _authorizationEnabled take no part in equality, so a connected and a
		/// disconnected copy compare equal.
		/// </summary>
		public override bool IsEqualTo(object value){ if(this==value){return true;}if(!(value is FirewallSettings)){return false;}
		FirewallSettings other=(FirewallSettings)value;return _authorization.Equals(other._authorization)&&_host.Equals(other._host)&&_password.Equals(other._password)&&_userName.Equals(other._userName)&&_realm.Equals(other._realm)&&_workstation.Equals(other._workstation)&&_autoDetect==other._autoDetect&&_port==other._port&&_firewallType==other._firewallType&&_bypassLocal==other._bypassLocal;
		}
		/// <summary>
		/// XORs the hashes of exactly the fields IsEqualTo compares, so equal objects hash alike.
		/// </summary>
		public override int GetHashCode(){return
		_authorization.GetHashCode()^_host.GetHashCode()^_password.GetHashCode()^_userName.GetHashCode()^_realm.GetHashCode()^_workstation.GetHashCode()^_autoDetect.GetHashCode()^_port.GetHashCode()^_firewallType.GetHashCode()^_bypassLocal.GetHashCode();
		}
}
internal class DelimitedValue : CloneableObject{public DelimitedValue():this("",""){}private string _name="";private string _value="";
public DelimitedValue(string name,string value){_name=name;_value=value;}public void SetName(string name){_name=name;}
public string GetName(){return _name;}public void SetValue(string value){_value=value;}
/// <summary>
/// A space goes between old and new text only when a value is already present: appending "b" to "a"
/// gives "a b", to "" gives "b".
/// </summary>
public string GetValue(){return _value;}public void AppendValue(string value){if(_value.Length>0){_value+=" ";}
// The space is added only if the current value is non-empty and useSeparator is true.
_value+=value;}public void AppendWithSeparator(string value,bool useSeparator){if(_value.Length>0&useSeparator){_value+=" ";}
_value+=value;}
public bool MatchesName(string name){return ByteArrayHelper.EqualsIgnoreCase(name,_name);}
}
internal class NameValuePair{private const int NameState=0;private const int ValueState=1;
/// <summary>
/// Trims whitespace first, then strips at most one leading and one trailing double quote
/// independently, so a lone opening quote is removed too.
/// </summary>
private static string ExtractToken(char[] chars,int start,int end,bool trim,bool unquote){
if(trim){while(start<chars.Length&&char.IsWhiteSpace(chars[start])){start++;}while(end>start&&char.IsWhiteSpace(chars[end-1])){end--;}}
if(unquote){if(start<end&&chars[start]==(char)34){start++;}if(start<end&&chars[end-1]==(char)34){end--;}}
return new String(chars,start,end-start);}
public static Asn1Io.ChunkList ParseSemicolonList(String text){return ParseList(text,(char)59);}
/// <summary>
/// Name state reacts only to ';' and '=', whatever the separator, so text before a ';' with no '='
/// is dropped: "flag;a=1" yields just a=1. Value state ends at the separator outside quotes, so
/// a=1; b="x;y" yields a/1 and b/x;y.
/// </summary>
public static Asn1Io.ChunkList ParseList(String text,char separator){Asn1Io.ChunkList pairs=new Asn1Io.ChunkList();
bool hasContinuations=false;int state=NameState;int start=0;int i=0;String name="";String value="";bool inQuotes=false;
char[]chars=new char[0];if(text!=null&&text.Length>0){chars= text.ToCharArray();}start=i=0;
while(i<chars.Length){char c=chars[i];switch(state){case NameState:if(c==(char)59){start=i+1;
}else if(c==(char)61){name=ExtractToken(chars,start,i,true,false);start=i+1;state=ValueState;if(name.EndsWith("*",System.StringComparison.Ordinal)||name.IndexOf("*0",System.StringComparison.Ordinal)>=0){hasContinuations=true;}}
break;case ValueState:if(c==(char)34){inQuotes=!inQuotes;}else if(c==separator&&!inQuotes){value=ExtractToken(chars,start,i,true,true);
// Text after the last separator becomes a final pair only when an '=' was seen; a trailing name
// without a value is lost.
pairs.Add(new NameValuePair(name,value));start=i+1;state=NameState;}break;}i++;}if(state
==ValueState){value=ExtractToken(chars,start,i,true,true);pairs.Add(new NameValuePair(name,value));}
// One name ending in '*' or containing "*0" makes the whole list go through merging.
if(hasContinuations){pairs=MergeContinuations(pairs);}return pairs;}
private static Asn1Io.ChunkList MergeContinuations(Asn1Io.ChunkList pairs){Asn1Io.ChunkList merged=new Asn1Io.ChunkList();while(pairs.Count>0){
// Takes the first remaining pair each pass; a name without '*' moves to the result unchanged,
// keeping input order for plain pairs.
NameValuePair pair=(NameValuePair)pairs[NameState];if(pair._name.IndexOf("*")<0){merged.Add(pair);pairs.RemoveAt(NameState);}
else{string baseName=GetBaseName(pair._name);Asn1Io.ChunkList pieces=new Asn1Io.ChunkList();int count=pairs.Count;for(int i=0;i<count;i++){String name=((NameValuePair)pairs[i])._name;
// Removes every pair sharing the base name, plain ones included, and steps the index back so the
// next element is not skipped.
if(baseName.Equals(GetBaseName(name))){pieces.Add(pairs[i]);pairs.RemoveAt(i);count--;i--;}}
// Example: title*1*=World and title*0*=us-ascii'en'Hello%20 are sorted to *0, *1 and replaced by
// one pair named title.
SortByName(pieces);merged.Add(new NameValuePair(baseName,DecodeExtendedValue(pieces)));}}return merged;}
private static string GetBaseName(string name){int starIndex=name.IndexOf('*');
// Cuts at the first '*' only when it is not the first character; a name starting with '*' is
// returned whole.
if(starIndex>0){name=ByteArrayHelper.Substring(name,0,starIndex);}return name;}
/// <summary>
/// Swaps in place by ordinal comparison of full names, so piece order follows the character codes
/// of the names.
/// </summary>
private static void SortByName(Asn1Io.ChunkList pairs){
for(int i=0;i<pairs.Count-1;i++){for(int j=i+1;j<pairs.Count;j++){
string leftName=((NameValuePair)pairs[i]).GetName();
string rightName=((NameValuePair)pairs[j]).GetName();if(string.Compare(leftName,rightName,System.StringComparison.Ordinal)>0){
object temp=pairs[i];pairs.SetItem(pairs[j],i);
pairs.SetItem(temp,j);}}}}
private static string DecodeExtendedValue(Asn1Io.ChunkList pairs){string value="";string charset="";
int firstQuote,secondQuote;byte[] bytes;ByteBuffer decoded;int index;for(int i=0;i<pairs.Count;i++){value+=((NameValuePair)pairs[i]).GetValue();}
// A charset prefix is taken only when the first single quote is past index 0 and a second one
// follows; the text between the quotes is discarded and the value resumes after the second quote,
// otherwise charset stays empty.
firstQuote=value.IndexOf((char)0x27,0);secondQuote=value.IndexOf((char)0x27,firstQuote+1);if(firstQuote>0&&secondQuote>firstQuote){charset=ByteArrayHelper.Substring(value,0,firstQuote);
ByteArrayHelper.Substring(value,firstQuote+1,secondQuote);value=ByteArrayHelper.SubstringFrom(value,secondQuote+1);}bytes=ByteArrayHelper.ToBytes(value);decoded=new ByteBuffer();decoded.WithEncoding(charset);
// Each '%' hands the next two bytes to Base64.HexToByte and skips them; other bytes are copied as
// is, and the buffer turns the bytes into text using the charset.
index=0;while(index<bytes.Length){byte b=bytes[index++];if(b==37){b=Base64.HexToByte(bytes,index);index+=2;
}decoded.AppendByte(b);}return decoded.GetStringAll();}
public static bool ContainsName(Asn1Io.ChunkList pairs,string name){for(int i=0;i<pairs.Count;i++){if(((NameValuePair)pairs[i]).NameMatches(name)){return true;
}}return false;}
/// <summary>
/// Returns the value of the first pair NameMatches accepts, or "" when none does, so a missing name
/// and an empty value look the same.
/// </summary>
public static string FindValue(Asn1Io.ChunkList pairs,string name){for(int i=0;i<pairs.Count;i++){
NameValuePair pair=(NameValuePair)pairs[i];if(pair.NameMatches(name)){return pair.GetValue();}}
return "";}

private string _name="";private string _value="";
public NameValuePair(string name,string value){_name=name;_value=value;}
public void SetName(string name){_name=name;}public string GetName(){return _name;}
public void SetValue(string value){_value=value;}public string GetValue(){return _value;}
public bool NameMatches(string name){return ByteArrayHelper.EqualsIgnoreCase(name,_name);}
/// <summary>
/// The value is wrapped in double quotes without escaping any quotes it contains.
/// </summary>
public override string ToString(){return _name+"=\""+_value+"\"";}
}
}
