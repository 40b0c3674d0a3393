using System;
namespace Certificates{
internal class KerberosLogger : ControlSettings{private Http2Connection _logger;
public KerberosLogger(object e,object @as,Http2Connection by):
base(e,@as){_logger=by;}
/// <summary>
/// Messages are tagged "[Kerberos]" and are dropped once Detach has cleared the logger.
/// </summary>
public override void LogMessage(int e,string @as,string by){if(_logger!=null){_logger.Log(e,"[Kerberos] "+@as,"Kerberos");}}
/// <summary>
/// Directed messages are always logged at level 3.
/// </summary>
public override void LogDirectedMessage(int e,string @as){if(_logger!=null){_logger.Log(3,"[Kerberos] Direction: "+e+", Description: "+@as,"Kerberos");}}
public void Detach(){_logger=null;}}
}
