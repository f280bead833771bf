/*
 * Plain data holders with public fields for a login session, a game ticket and a selectable server
 * line. Only SoltanorLine adds behaviour, formatting itself as its name, mode and endpoint joined
 * by " · ".
 */
using System;
using System.Web.Script.Serialization;

namespace QuareVo
{
    internal sealed class SoltanorSession
    {
        public String Token;
        public String Username;
    }

    internal sealed class SoltanorGameTicket
    {
        public String Token;
        public Boolean AlreadyBound;
    }

    internal sealed class SoltanorLine
    {
        public Int32 Id;
        public String Name;
        public String Mode;
        public String Endpoint;
        public String Description;
        public override String ToString() { return Name + "  ·  " + Mode + "  ·  " + Endpoint; }
    }
}
