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
		/// SetPort runs before SetFirewallType, so an explicit nonzero port is not replaced by the
		/// type's default.
		/// </summary>
		public FirewallSettings(string host,string @as,int by,int @do,string id){SetHost(host);
		SetPassword(@as);SetPort(by);SetFirewallType(@do);SetUserName(id);}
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
		/// The guarded setters throw FirewallStateError (211) while connected. Realm, workstation,
		/// BypassLocal and AuthorizationEnabled have no such guard.
		/// </summary>
		public void SetAuthorization(string authorization){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Authorization while connected.");
		}_authorization=authorization!=null?authorization: "";}
		public void SetHost(string host){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Host while connected.");}
		_host=host!=null?host: "";}
		public void SetPassword(string password){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Password while connected.");
		}_password=password!=null?password: "";UpdateAuthorization();}
		public void SetPort(int port){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Port while connected.");
		}_port=port;}
		public void SetFirewallType(int firewallType){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall Type while connected.");
		}_firewallType=firewallType;if(_port==0&&firewallType!=ProxyNone){_port=firewallType==ProxyHttp?80:1080;}}
		public void SetUserName(string userName){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall User while connected.");}
		_userName=userName!=null?userName: "";UpdateAuthorization();}
		public void SetAutoDetect(bool autoDetect){if(_connected){throw new CngException(FirewallStateError,"Cannot change Firewall AutoDetect while connected.");
		}_autoDetect=autoDetect;}
		public void SetAuthorizationEnabled(bool authorizationEnabled){_authorizationEnabled=authorizationEnabled;}
		public void SetRealm(string realm){_realm=realm;}
		public void SetWorkstation(string workstation){_workstation=workstation;}
		/// <summary>
		/// Builds the Basic credential as Base64 of "user:password". When both are empty, the
		/// header value is cleared instead.
		/// </summary>
		private void UpdateAuthorization(){if(_userName.Length==0&&_password.Length==0){_authorization="";return;}Base64 encoder=new Base64(null,new object());
		// The very large line length keeps the encoded output on a single line.
		encoder.SetFormat(1);encoder.SetMaxLineLength(65535);encoder.SetInput(ByteArrayHelper.GetBytes(_userName+":"+_password));
		// An encoding failure is swallowed, and whatever output the encoder holds is used.
		try{encoder.Encode(2);}catch(CngException ex){}
		_authorization=ByteArrayHelper.GetString(encoder.GetOutput());}
		public bool GetBypassLocal(){return _bypassLocal;}
		public void SetBypassLocal(bool bypassLocal){_bypassLocal=bypassLocal;}
		public void SetConnected(bool connected){_connected=connected;}
		/// <summary>
		/// Connection state and AuthorizationEnabled are not compared. GetHashCode uses the same
		/// fields, so equal objects hash alike.
		/// </summary>
		public override bool Equals3(object value){ if(this==value){return true;}if(!(value is FirewallSettings)){return false;}
		FirewallSettings @as=(FirewallSettings)value;return _authorization.Equals(@as._authorization)&&_host.Equals(@as._host)&&_password.Equals(@as._password)&&_userName.Equals(@as._userName)&&_realm.Equals(@as._realm)&&_workstation.Equals(@as._workstation)&&_autoDetect==@as._autoDetect&&_port==@as._port&&_firewallType==@as._firewallType&&_bypassLocal==@as._bypassLocal;
		}
		public override int GetHashCode(){return
		_authorization.GetHashCode()^_host.GetHashCode()^_password.GetHashCode()^_userName.GetHashCode()^_realm.GetHashCode()^_workstation.GetHashCode()^_autoDetect.GetHashCode()^_port.GetHashCode()^_firewallType.GetHashCode()^_bypassLocal.GetHashCode();
		}
}
internal class DelimitedValue : CloneableObject{public DelimitedValue():this("",""){}private string _name="";private string _value="";
public DelimitedValue(string name,string @as){_name=name;_value=@as;}public void SetName(string name){_name=name;}
public string GetName(){return _name;}public void SetValue(string value){_value=value;}
/// <summary>
/// Non-empty values are joined with one space. AppendWithSeparator adds the space only when asked.
/// </summary>
public string GetValue(){return _value;}public void AppendValue(string value){if(_value.Length>0){_value+=" ";}
_value+=value;}public void AppendWithSeparator(string value,bool @as){if(_value.Length>0&@as){_value+=" ";}
_value+=value;}
public bool MatchesName(string name){return ByteArrayHelper.EqualsIgnoreCase(name,_name);}
}
internal class NameValuePair{private const int NameState=0;private const int ValueState=1;
/// <summary>
/// Trimming happens before quote removal, and at most one quote is stripped from each end.
/// </summary>
private static string ExtractToken(char[] chars,int @as,int by,bool @do,bool id){
if(@do){while(@as<chars.Length&&char.IsWhiteSpace(chars[@as])){@as++;}while(by>@as&&char.IsWhiteSpace(chars[by-1])){by--;}}
if(id){if(@as<by&&chars[@as]==(char)34){@as++;}if(@as<by&&chars[by-1]==(char)34){by--;}}
return new String(chars,@as,by-@as);}
public static Asn1Io.ChunkList ParseSemicolonList(String text){return ParseList(text,(char)59);}
/// <summary>
/// Names always end at '=' and are skipped past ';', whatever separator is passed. Values end at
/// the separator only outside double quotes. A name with no '=' is dropped, and a final value
/// without a separator is still added.
/// </summary>
public static Asn1Io.ChunkList ParseList(String text,char @as){Asn1Io.ChunkList by=new Asn1Io.ChunkList();
bool @do=false;int id=NameState;int @if=0;int ij=0;String ik="";String il="";bool im=false;
char[]@in=new char[0];if(text!=null&&text.Length>0){@in= text.ToCharArray();}@if=ij=0;
while(ij<@in.Length){char io=@in[ij];switch(id){case NameState:if(io==(char)59){@if=ij+1;
}else if(io==(char)61){ik=ExtractToken(@in,@if,ij,true,false);@if=ij+1;id=ValueState;if(ik.EndsWith("*",System.StringComparison.Ordinal)||ik.IndexOf("*0",System.StringComparison.Ordinal)>=0){@do=true;}}
break;case ValueState:if(io==(char)34){im=!im;}else if(io==@as&&!im){il=ExtractToken(@in,@if,ij,true,true);
by.Add(new NameValuePair(ik,il));@if=ij+1;id=NameState;}break;}ij++;}if(id
==ValueState){il=ExtractToken(@in,@if,ij,true,true);by.Add(new NameValuePair(ik,il));}
if(@do){by=MergeContinuations(by);}return by;}
/// <summary>
/// Pieces sharing a base name are gathered, sorted by full name and joined. For example,
/// title*0="a" and title*1="b" become title="ab". Items are removed from the input as they are
/// consumed, so the loop index steps back after each removal.
/// </summary>
private static Asn1Io.ChunkList MergeContinuations(Asn1Io.ChunkList pairs){Asn1Io.ChunkList @as=new Asn1Io.ChunkList();while(pairs.Count>0){
NameValuePair by=(NameValuePair)pairs[NameState];if(by._name.IndexOf("*")<0){@as.Add(by);pairs.RemoveAt(NameState);}
else{string @do=GetBaseName(by._name);Asn1Io.ChunkList id=new Asn1Io.ChunkList();int @if=pairs.Count;for(int ij=0;ij<@if;ij++){String ik=((NameValuePair)pairs[ij])._name;
if(@do.Equals(GetBaseName(ik))){id.Add(pairs[ij]);pairs.RemoveAt(ij);@if--;ij--;}}
SortByName(id);@as.Add(new NameValuePair(@do,DecodeExtendedValue(id)));}}return @as;}
/// <summary>
/// The base name is cut only at a '*' after the first character, so a name starting with '*' stays
/// whole.
/// </summary>
private static string GetBaseName(string name){int @as=name.IndexOf('*');
if(@as>0){name=ByteArrayHelper.Substring(name,0,@as);}return name;}
private static void SortByName(Asn1Io.ChunkList pairs){
for(int @as=0;@as<pairs.Count-1;@as++){for(int by=@as+1;by<pairs.Count;by++){
string @if=((NameValuePair)pairs[@as]).GetName();
// Ordering is ordinal on the full name.
string @do=((NameValuePair)pairs[by]).GetName();if(string.Compare(@if,@do,System.StringComparison.Ordinal)>0){
object id=pairs[@as];pairs.SetItem(pairs[by],@as);
pairs.SetItem(id,by);}}}}
/// <summary>
/// The joined value may take the form charset'language'text. The charset selects the byte decoding,
/// and the language part is discarded. %XX sequences become single bytes, so "utf-8''%41b" decodes
/// to "Ab". The prefix is honoured only when the first apostrophe is not at position 0.
/// </summary>
private static string DecodeExtendedValue(Asn1Io.ChunkList pairs){string @as="";string by="";
int @do,id;byte[] @if;ByteBuffer ij;int ik;for(int il=0;il<pairs.Count;il++){@as+=((NameValuePair)pairs[il]).GetValue();}
@do=@as.IndexOf((char)0x27,0);id=@as.IndexOf((char)0x27,@do+1);if(@do>0&&id>@do){by=ByteArrayHelper.Substring(@as,0,@do);
ByteArrayHelper.Substring(@as,@do+1,id);@as=ByteArrayHelper.SubstringFrom(@as,id+1);}@if=ByteArrayHelper.ToBytes(@as);ij=new ByteBuffer();ij.WithEncoding(by);
ik=0;while(ik<@if.Length){byte im=@if[ik++];if(im==37){im=Base64.HexToByte(@if,ik);ik+=2;
}ij.AppendByte(im);}return ij.GetStringAll();}
public static bool ContainsName(Asn1Io.ChunkList pairs,string @as){for(int by=0;by<pairs.Count;by++){if(((NameValuePair)pairs[by]).NameMatches(@as)){return true;
}}return false;}
/// <summary>
/// Lookup ignores case; a missing name yields an empty string rather than null.
/// </summary>
public static string FindValue(Asn1Io.ChunkList pairs,string @as){for(int by=0;by<pairs.Count;by++){
NameValuePair @do=(NameValuePair)pairs[by];if(@do.NameMatches(@as)){return @do.GetValue();}}
return "";}

private string _name="";private string _value="";
public NameValuePair(string name,string @as){_name=name;_value=@as;}
public void SetName(string name){_name=name;}public string GetName(){return _name;}
public void SetValue(string value){_value=value;}public string GetValue(){return _value;}
public bool NameMatches(string name){return ByteArrayHelper.EqualsIgnoreCase(name,_name);}
public override string ToString(){return _name+"=\""+_value+"\"";}
}
}
