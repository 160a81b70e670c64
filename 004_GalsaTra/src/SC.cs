/*
 * Holds per-site connection and schedule settings and converts them to and from the settings JSON
 * with a hand-written string scanner. It also provides per-site in-flight and retry-interval
 * guards, log forwarding, and a transfer-direction check. Ser walks AC.Sites and embeds each
 * site's connection fields through LegacyConnJson, which asks ZeroLocalState before writing any
 * stored secret. Des reverses this with the XS/XI/XB/XArr/FB helpers, which find keys by plain
 * substring search and match brackets while skipping quoted text. When Des sees connection keys in
 * a site object, it moves them into a separate SC held in Legacy, and Ser later writes them back
 * from there.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace GalsaTra {
/// <summary>
/// One entry of a site's my_conns list; Ser skips entries with an empty Label and Des never keeps
/// one, so Label is effectively required for an entry to survive a save and reload.
/// </summary>
public class MyConn {
    public string Label = "";
    public string Ho = "";
    public int Po = 3306;
    public string Us = "";
    public string Pa = "";
    public string PaEnc = "";
    public string Db = "";
    public string DbDef = "";
    public string CredId = "";
    public string OrigLabel = "";
    /// <summary>Attribuzione envelope (rev 13.2.50.10): chi ha salvato/aggiornato la server-connection.</summary>
    public string SavedBy = "";
    public string SavedAtUtc = "";
    /// <summary>Zero-local: true se serve restore credenziali per questa MySQL.</summary>
    public bool ForceRestore;

    /// <summary>
    /// Pending means a secret is held locally (plain or encoded) but has no CredId yet; host and
    /// user must both be set, so a half-filled entry never counts.
    /// </summary>
    public bool IsVaultPending() {
        if (string.IsNullOrEmpty(PaEnc) && string.IsNullOrEmpty(Pa))
            return false;
        if (!string.IsNullOrEmpty(CredId))
            return false;
        return !string.IsNullOrEmpty(Ho) && !string.IsNullOrEmpty(Us);
    }
}

/// <summary>
/// Settings for one site, keyed by site name in AC.Sites; the same type also serves as the detached
/// connection record stored in Legacy.
/// </summary>
public class SC {
    public bool MyOn;
    /// <summary>Consenso esplicito del sito all'uso del gateway MySQL (my_gw_ok).</summary>
    public bool MyGwConsent;
    /// <summary>
    /// Des fills this only when the site object carries connection keys or a my_conns array. It
    /// then clears the passwords and MySQL fields on the outer SC, so LegacyConnJson reads them
    /// from here on save.
    /// </summary>
    public SC Legacy;
    public bool ConnectionsFromServer;

    /// <summary>FTP: PA presente o cred_id attivo. Rev v13.2.48.10.</summary>
    public bool HasUsableCredential() {
        // Checks run in order: any local secret wins; otherwise a CredentialId counts only with
        // one of the four listed statuses. For example, an id with status NeedsReauth and no Pa
        // returns false, while ServerManaged returns true even without an id.
        if (!string.IsNullOrEmpty(PaEnc))
            return true;
        if (!string.IsNullOrEmpty(Pa))
            return true;
        if (!string.IsNullOrEmpty(CredentialId)) {
            if (CredentialStatus == "AvailableLocal" || CredentialStatus == "AvailableCloud" ||
                CredentialStatus == "synced_to_local" || CredentialStatus == "uploaded")
                return true;
        }
        if (CredentialStatus == "ServerManaged")
            return true;
        return false;
    }

    /// <summary>FTP: connessione gestita server senza segreto locale. Rev v13.2.53.0.</summary>
    public bool FtpCredentialIsOnline() {
        // ServerManaged is accepted without an id; otherwise any id whose status is not revoked or
        // NeedsReauth counts, including an empty status.
        if (CredentialStatus == "ServerManaged")
            return true;
        if (string.IsNullOrEmpty(CredentialId))
            return false;
        return CredentialStatus != "revoked" && CredentialStatus != "NeedsReauth";
    }

    /// <summary>FTP pending: segreto locale presente ma senza cred_id.</summary>
    public bool IsVaultPending() {
        // Unlike MyConn.IsVaultPending this needs no host or user, but it excludes revoked,
        // NeedsReauth and NotAProject, so those states are never offered for upload.
        if (string.IsNullOrEmpty(PaEnc) && string.IsNullOrEmpty(Pa))
            return false;
        if (!string.IsNullOrEmpty(CredentialId))
            return false;
        if (CredentialStatus == "revoked" || CredentialStatus == "NeedsReauth")
            return false;
        if (CredentialStatus == "NotAProject")
            return false;
        return true;
    }

    /// <summary>
    /// Default values here match the fallbacks Des uses when a key is missing, except SL (see Des).
    /// </summary>
    public string Pr="FTP"; public string En="None"; public string Ho=""; public int Po=21; public string Us=""; public string Pa=""; public string PaEnc=""; public string ApiKeyEnc=""; public string Fo=""; public string Ro="/";
    /// <summary>Rev v13.1.2: cred_id se la password e' nel Library; PA dopo resolve-local-secret.</summary>
    public string CredentialId = "";
    public string CredentialStatus = "";
    public int CredentialVersion;
    /// <summary>
    /// SL, SS, LS, LT, FS and IM are written on a single line by Ser, with FS as 1 or 0 and IM only
    /// when non-empty.
    /// </summary>
    public string SL="Every minute"; public int SS=60; public string LS=""; public string LT=""; public bool FS=true; public string IM="";
    public string MyHo=""; public int MyPo=3306; public string MyUs=""; public string MyPa=""; public string MyPaEnc="";
    public string MyDb=""; public string MyDbDef="";
    /// <summary>Rev v13.1.2: cred_id MySQL se la password e' nel Library.</summary>
    public string MyCredId="";
    public List<MyConn> MyConns = new List<MyConn>();
    /// <summary>
    /// Ser writes SD only when it differs from "bi"; Des reads SU, SV and SEnabled from su, sv and
    /// se and always resets SKEnc to empty.
    /// </summary>
    public string SD="bi"; public string SU=""; public string SKEnc=""; public int SV; public bool SEnabled=true;
    /// <summary>
    /// Counts the top-level MySQL tuple by the same rule as MyConn.IsVaultPending, then each
    /// pending list entry. For example, a top-level MyPaEnc with host and user but no MyCredId,
    /// plus one pending and one linked entry, gives 2.
    /// </summary>
    public int MysqlVaultPendingCount() {
        int n = 0;
        if (!string.IsNullOrEmpty(MyPaEnc) || !string.IsNullOrEmpty(MyPa)) {
            if (string.IsNullOrEmpty(MyCredId) && !string.IsNullOrEmpty(MyHo) && !string.IsNullOrEmpty(MyUs))
                n++;
        }
        if (MyConns != null) {
            foreach (var c in MyConns) {
                if (c != null && c.IsVaultPending()) n++;
            }
        }
        return n;
    }
    /// <summary>Override opzionale della modalità di backup per questo sito. Vuota = nessun override.</summary>
    public string ModeOverride="";
    /// <summary>Rev v13.2.24.27: subpath relativi esclusi dalla sincronizzazione per questo sito.</summary>
    public List<string> ExcludePaths = new List<string>();
    public string Favicon = "";
    public string Pid = "";
    public string MySavedBy = ""; public string MySavedAtUtc = "";
}

/// <summary>
/// Root settings object; the constructor guarantees Sites is never null, so Ser can enumerate it
/// directly.
/// </summary>
public class AC {
    /// <summary>
    /// Fixed at true; Des logs and ignores a coordination_mode other than 1 instead of storing it.
    /// </summary>
    public bool CoordinationMode { get { return true; } }
    public string V="12.8.2";
    public string GateId="";
    public Dictionary<string,SC> Sites;
    public string Lang="auto";
    public string LastUserId="";
    public bool TelemetryEnabled=true;
    public bool AutoUpdateChecks=true;
    public bool LegacyAutoUpdateOff;
    public bool ProgramBEnabled;
    public bool ProgramCEnabled;
    public bool ProgramDEnabled;
    public AC(){ Sites=new Dictionary<string,SC>(); }
}

// ── JSON ─────────────────────────────────────────────────────────
public static class SJ {

/// <summary>
/// Builds the JSON by string concatenation, escaping every string value through E. Only v, gate_id,
/// last_user_id, auto_update_checks and sites are written at the top level.
/// </summary>
public static string Ser(AC cfg){
    var sb=new StringBuilder(); sb.AppendLine("{");
    sb.AppendLine("  \"v\": \""+E(cfg.V)+"\",");
    if(!string.IsNullOrEmpty(cfg.GateId)) sb.AppendLine("  \"gate_id\": \""+E(cfg.GateId)+"\",");
    if(!string.IsNullOrEmpty(cfg.LastUserId)) sb.AppendLine("  \"last_user_id\": \""+E(cfg.LastUserId)+"\",");
    // Only the off state is written, as 0; Des treats a missing key as 1, so the setting
    // round-trips.
    if(cfg.LegacyAutoUpdateOff)sb.AppendLine("  \"auto_update_checks\": 0,");
    sb.AppendLine("  \"sites\": {");
    // Copied to a list so the index can tell the last site, which gets no trailing comma.
    var se=cfg.Sites.ToList();
    for(int si=0;si<se.Count;si++){
        var s=se[si].Value; sb.AppendLine("    \""+E(se[si].Key)+"\": {");
        // The connection fragment has no braces of its own and is spliced into the site object, so
        // it needs the comma that follows.
        if(s.Legacy!=null) sb.AppendLine("      "+LegacyConnJson(se[si].Key,s.Legacy)+",");
        sb.AppendLine("      \"fo\":\""+E(s.Fo)+"\",");
        if(!string.IsNullOrEmpty(s.ApiKeyEnc)) sb.AppendLine("      \"api_key_enc\":\""+E(s.ApiKeyEnc)+"\",");
        // Optional keys are appended with a leading comma only when set, keeping this as the last
        // property with no trailing comma. ExcludePaths is joined with "|"; for example, ["a","b"]
        // becomes "a|b", and Des splits it again, dropping empty segments.
        sb.AppendLine("      \"sl\":\""+E(s.SL)+"\",\"ss\":"+s.SS+",\"ls\":\""+E(s.LS)+"\",\"lt\":\""+E(s.LT)+"\",\"fs\":"+(s.FS?"1":"0")+(string.IsNullOrEmpty(s.IM)?"":",\"im\":\""+E(s.IM)+"\"")+(string.IsNullOrEmpty(s.SD)||s.SD=="bi"?"":",\"sd\":\""+E(s.SD)+"\"")+(string.IsNullOrEmpty(s.ModeOverride)?"":",\"mode_override\":\""+E(s.ModeOverride)+"\"")+(s.ExcludePaths==null||s.ExcludePaths.Count==0?"":",\"exclude_paths\":\""+E(string.Join("|",s.ExcludePaths.ToArray()))+"\"")+(string.IsNullOrEmpty(s.Favicon)?"":",\"favicon\":\""+E(s.Favicon)+"\"")+(string.IsNullOrEmpty(s.Pid)?"":",\"pid\":\""+E(s.Pid)+"\"")
);
        sb.Append("    }"); if(si<se.Count-1) sb.Append(","); sb.AppendLine("");
    }
    sb.AppendLine("  }");
    sb.Append("}");
    return sb.ToString();
}

/// <summary>
/// Returns a comma-separated property list, not a full object. Secrets are included only when
/// ZeroLocalState allows it for that record. A stored encoded value is preferred, and a plain one
/// is passed through SecretStore.Encrypt, where a null result or any exception simply omits the
/// key.
/// </summary>
internal static string LegacyConnJson(string key, SC s){
    var sb=new StringBuilder();
    sb.Append("\"pr\":\""+E(s.Pr)+"\",\"en\":\""+E(s.En)+"\",\"ho\":\""+E(s.Ho)+"\",\"po\":"+s.Po);
    string paEnc="";
    if(ZeroLocalState.MayPersistFtpSecret(key,s)){
        paEnc=s.PaEnc;
        if(string.IsNullOrEmpty(paEnc)&&!string.IsNullOrEmpty(s.Pa)){try{paEnc=SecretStore.Encrypt(s.Pa)??"";}catch{paEnc="";}}
    }
    sb.Append(",\"us\":\""+E(s.Us)+"\""); if(!string.IsNullOrEmpty(paEnc))sb.Append(",\"pa_enc\":\""+E(paEnc)+"\"");
    sb.Append(",\"ro\":\""+E(s.Ro)+"\"");
    if(!string.IsNullOrEmpty(s.CredentialId))sb.Append(",\"credential_id\":\""+E(s.CredentialId)+"\"");
    if(!string.IsNullOrEmpty(s.CredentialStatus))sb.Append(",\"credential_status\":\""+E(s.CredentialStatus)+"\"");
    // Zero is the default Des uses, so it is left out.
    if(s.CredentialVersion!=0)sb.Append(",\"credential_version\":"+s.CredentialVersion);
    // Rev v13.2.40.13: top-level MySQL inline usa la stessa regola di pa_enc/ApiKeyEnc - tuple con cred_id stale ma senza vault locale non scrive my_* orfani.
    string myPaEnc="";
    if(ZeroLocalState.MayPersistMySqlSecret(s.MyCredId)){
        myPaEnc=s.MyPaEnc;
        if(string.IsNullOrEmpty(myPaEnc)&&!string.IsNullOrEmpty(s.MyPa)){try{myPaEnc=SecretStore.Encrypt(s.MyPa)??"";}catch{myPaEnc="";}}
    }
    if(s.MyOn)sb.Append(",\"my_on\":1");
    if(!string.IsNullOrEmpty(s.MyHo))sb.Append(",\"my_ho\":\""+E(s.MyHo)+"\"");
    // 3306 is Des's default, so only other ports are written.
    if(s.MyPo!=3306)sb.Append(",\"my_po\":"+s.MyPo);
    if(!string.IsNullOrEmpty(s.MyUs))sb.Append(",\"my_us\":\""+E(s.MyUs)+"\"");
    if(!string.IsNullOrEmpty(myPaEnc))sb.Append(",\"my_pa_enc\":\""+E(myPaEnc)+"\"");
    if(!string.IsNullOrEmpty(s.MyDb))sb.Append(",\"my_db\":\""+E(s.MyDb)+"\"");
    if(!string.IsNullOrEmpty(s.MyDbDef))sb.Append(",\"my_db_def\":\""+E(s.MyDbDef)+"\"");
    if(!string.IsNullOrEmpty(s.MyCredId))sb.Append(",\"my_cred_id\":\""+E(s.MyCredId)+"\"");
    if(s.MyGwConsent)sb.Append(",\"my_gw_ok\":1");
    // Entries without a label are skipped, and the array is appended only if at least one entry
    // was written; an all-unlabeled list therefore produces no my_conns key at all.
    if(s.MyConns!=null&&s.MyConns.Count>0){
        var ba=new StringBuilder(); ba.Append(",\"my_conns\":["); bool fb=true;
        foreach(var c in s.MyConns){
            if(c==null||string.IsNullOrEmpty(c.Label))continue;
            string connPaEnc="";
            if(ZeroLocalState.MayPersistMySqlSecret(c.CredId)){
                connPaEnc=c.PaEnc;
                if(string.IsNullOrEmpty(connPaEnc)&&!string.IsNullOrEmpty(c.Pa)){try{connPaEnc=SecretStore.Encrypt(c.Pa)??"";}catch{connPaEnc="";}}
            }
            if(!fb)ba.Append(","); fb=false;
            ba.Append("{\"label\":\""+E(c.Label)+"\",\"ho\":\""+E(c.Ho)+"\",\"po\":"+c.Po+",\"us\":\""+E(c.Us)+"\""+(string.IsNullOrEmpty(connPaEnc)?"":",\"pa_enc\":\""+E(connPaEnc)+"\"")+(string.IsNullOrEmpty(c.Db)?"":",\"db\":\""+E(c.Db)+"\"")+(string.IsNullOrEmpty(c.DbDef)?"":",\"db_def\":\""+E(c.DbDef)+"\"")+(string.IsNullOrEmpty(c.CredId)?"":",\"cred_id\":\""+E(c.CredId)+"\"")+"}");
        }
        ba.Append("]"); if(!fb)sb.Append(ba.ToString());
    }
    return sb.ToString();
}

/// <summary>
/// Every key that marks a site object as carrying its own connection data; HasLegacyConnKeys checks
/// these against the site text with my_conns already emptied.
/// </summary>
private static readonly string[] _legacyKeys=new string[]{"\"pr\"","\"en\"","\"ho\"","\"po\"","\"us\"","\"pa\"","\"pa_enc\"","\"ro\"","\"credential_id\"","\"credential_status\"","\"credential_version\"","\"my_on\"","\"my_ho\"","\"my_po\"","\"my_us\"","\"my_pa_enc\"","\"my_db\"","\"my_db_def\"","\"my_cred_id\"","\"my_gw_ok\"","\"my_conns\""};

/// <summary>
/// Counts a match only when the quoted key is followed, after optional whitespace, by a colon. The
/// same text appearing as a string value does not count, for example "pr" followed by a comma.
/// </summary>
private static bool HasK(string b,string k){
    int i=0;
    while((i=b.IndexOf(k,i,StringComparison.Ordinal))>=0){
        int e=i+k.Length;
        while(e<b.Length&&(b[e]==' '||b[e]=='\t'||b[e]=='\r'||b[e]=='\n'))e++;
        if(e<b.Length&&b[e]==':')return true;
        i+=k.Length;
    }
    return false;
}

/// <summary>
/// Scans all keys in _legacyKeys and returns true on the first one present.
/// </summary>
internal static bool HasLegacyConnKeys(string b){
    foreach(var k in _legacyKeys)if(HasK(b,k))return true;
    return false;
}

/// <summary>
/// Empties the first array after key k but keeps its brackets, so "my_conns":[{...}] becomes
/// "my_conns":[]. The key stays detectable, and the nested keys inside it no longer shadow the
/// site's own keys in XS and XI.
/// </summary>
private static string StripArr(string b,string k){
    int it=b.IndexOf(k);if(it<0)return b;int ba=b.IndexOf('[',it+k.Length);if(ba<0)return b;int d=0;bool ins=false;
    // Quotes not preceded by a backslash toggle string mode, so brackets inside string values do
    // not change the depth.
    for(int i=ba;i<b.Length;i++){char ch=b[i];if(ch=='"'){if(i==0||b[i-1]!='\\')ins=!ins;}if(!ins){if(ch=='[')d++;else if(ch==']'){d--;if(d==0)return b.Substring(0,ba+1)+b.Substring(i);}}}
    return b;
}

/// <summary>
/// Parses only the keys it knows, using substring search rather than a full JSON parser. Missing
/// keys fall back to defaults, and an absent or unbalanced sites block yields an AC with no sites.
/// </summary>
public static AC Des(string j) {
    AC c=new AC(); j=j.Trim();
    c.GateId=XS(j,"\"gate_id\"")??"";
    c.LastUserId=XS(j,"\"last_user_id\"")??"";
    c.Lang=XS(j,"\"lang\"")??"auto";
    // A missing key reads as 1, so only an explicit 0 turns automatic update checks off.
    c.LegacyAutoUpdateOff=XI(j,"\"auto_update_checks\"",1)==0;
    c.AutoUpdateChecks=!c.LegacyAutoUpdateOff;
    // 13.2.49.33: il motore legacy e' RITIRATO. Un coordination_mode=0 in config.txt NON spegne piu' il gemello (niente ibrido): ignorato con riga in log.
    if(XI(j,"\"coordination_mode\"",1)!=1)try{FO.Log("CONFIG_LEGACY_MODE_REFUSED coordination_mode=0 in config.txt ignored: the legacy sync engine is retired (13.2.49.33)");}catch{}
    string b=XB(j,"\"sites\"");
    if(b==null)return c;
    int i=0;
    // Rev v13.2.40.7: scansione nel blocco sites + guard manuale my_conns.
    while(i<b.Length){
        // Each site is taken as the next quoted string followed by the next braced block; the loop
        // stops quietly at the first incomplete pair.
        int k1=b.IndexOf('"',i);if(k1<0)break;int k2=b.IndexOf('"',k1+1);if(k2<0)break;
        string n=U(b.Substring(k1+1,k2-k1-1));
        int ob=b.IndexOf('{',k2);if(ob<0)break;int cb=FB(b,ob);if(cb<0)break;
        string o=b.Substring(ob,cb-ob+1);
        // All scalar reads below use oMg, because XS finds the first occurrence, and a "ho" or
        // "po" inside a my_conns entry would otherwise be read as the site's own.
        string oMg=StripArr(o,"\"my_conns\"");
        SC s=new SC();
        s.Pr=XS(oMg,"\"pr\"")??"FTP"; s.En=XS(oMg,"\"en\"")??"None"; s.Ho=XS(oMg,"\"ho\"")??""; s.Po=XI(oMg,"\"po\"",21);
        // Plain pa is accepted on read even though Ser writes only pa_enc.
        s.Us=XS(oMg,"\"us\"")??""; s.Pa=XS(oMg,"\"pa\"")??""; s.PaEnc=XS(oMg,"\"pa_enc\"")??""; s.ApiKeyEnc=XS(oMg,"\"api_key_enc\"")??""; s.Fo=XS(oMg,"\"fo\"")??""; s.Ro=XS(oMg,"\"ro\"")??"/";
        // The fallback text here differs from the SC default "Every minute", so a site loaded
        // without sl gets this value instead.
        s.SL=XS(oMg,"\"sl\"")??"Ogni minuto"; s.SS=XI(oMg,"\"ss\"",60); s.LS=XS(oMg,"\"ls\"")??""; s.LT=XS(oMg,"\"lt\"")??""; s.FS=XI(oMg,"\"fs\"",1)==1; s.IM=XS(oMg,"\"im\"")??"";
        s.SD=XS(oMg,"\"sd\"")??"bi"; s.SU=XS(oMg,"\"su\"")??""; s.SKEnc=""; s.SV=XI(oMg,"\"sv\"",0); s.SEnabled=XI(oMg,"\"se\"",1)==1;
        s.MyOn=XI(oMg,"\"my_on\"",0)==1; s.MyHo=XS(oMg,"\"my_ho\"")??""; s.MyPo=XI(oMg,"\"my_po\"",3306); s.MyUs=XS(oMg,"\"my_us\"")??""; s.MyPaEnc=XS(oMg,"\"my_pa_enc\"")??"";
        s.MyDb=XS(oMg,"\"my_db\"")??""; s.MyDbDef=XS(oMg,"\"my_db_def\"")??""; s.MyCredId=XS(oMg,"\"my_cred_id\"")??"";
        s.MyGwConsent=XI(oMg,"\"my_gw_ok\"",0)==1;
        s.MyConns=new List<MyConn>();
        // The array is read from the unstripped text o, since oMg holds only an empty [].
        string mconnArr=XArr(o,"\"my_conns\"");
        if(!string.IsNullOrEmpty(mconnArr)){
            int mcIdx=0;
            while(mcIdx<mconnArr.Length){
                // Each braced object in the array becomes one MyConn; only PaEnc is read, so Pa
                // always stays empty on loaded entries.
                int oB=mconnArr.IndexOf('{',mcIdx);if(oB<0)break;int cB=FB(mconnArr,oB);if(cB<0)break;
                string mcObj=mconnArr.Substring(oB,cB-oB+1);
                var mc=new MyConn();
                mc.Label=XS(mcObj,"\"label\"")??"";
                mc.Ho=XS(mcObj,"\"ho\"")??"";
                mc.Po=XI(mcObj,"\"po\"",3306);
                mc.Us=XS(mcObj,"\"us\"")??"";
                mc.PaEnc=XS(mcObj,"\"pa_enc\"")??"";
                mc.Db=XS(mcObj,"\"db\"")??"";
                mc.DbDef=XS(mcObj,"\"db_def\"")??"";
                mc.CredId=XS(mcObj,"\"cred_id\"")??"";
                if(!string.IsNullOrEmpty(mc.Label))s.MyConns.Add(mc);
                mcIdx=cB+1;
            }
        }
        s.ModeOverride=XS(oMg,"\"mode_override\"")??"";
        s.ExcludePaths=new List<string>();
        string epStr=XS(oMg,"\"exclude_paths\"");
        if(!string.IsNullOrEmpty(epStr)){foreach(var ep in epStr.Split('|'))if(ep.Length>0)s.ExcludePaths.Add(ep);}
        s.CredentialId=XS(oMg,"\"credential_id\"")??"";
        s.CredentialStatus=XS(oMg,"\"credential_status\"")??"";
        s.CredentialVersion=XI(oMg,"\"credential_version\"",0);
        s.Favicon=XS(oMg,"\"favicon\"")??"";
        s.Pid=XS(oMg,"\"pid\"")??"";
        // Either signal moves the connection data into Legacy. The outer SC keeps host, user and
        // protocol, but its passwords and MySQL fields are reset, and the original MyConns list
        // now belongs to the Legacy record alone.
        if(HasLegacyConnKeys(oMg)||XArr(o,"\"my_conns\"")!=null){
            var legacySc=new SC{
                Pr=s.Pr,En=s.En,Ho=s.Ho,Po=s.Po,Us=s.Us,Pa=s.Pa,PaEnc=s.PaEnc,Ro=s.Ro,CredentialId=s.CredentialId,CredentialStatus=s.CredentialStatus
                ,CredentialVersion=s.CredentialVersion,MyOn=s.MyOn,MyHo=s.MyHo,MyPo=s.MyPo,MyUs=s.MyUs,MyPaEnc=s.MyPaEnc,MyDb=s.MyDb,MyDbDef=s.MyDbDef,MyCredId=s.MyCredId,MyGwConsent=s.MyGwConsent,MyConns=s.MyConns,Fo=s.Fo
            };
            s.Legacy=legacySc;
            s.Pa="";s.PaEnc="";s.MyOn=false;s.MyHo="";s.MyPo=3306;s.MyUs="";s.MyPa="";s.MyPaEnc="";s.MyDb="";s.MyDbDef="";s.MyCredId="";s.MyGwConsent=false;s.MyConns=new List<MyConn>();
        }
        // A repeated site name overwrites the earlier entry, so the last one in the file wins.
        c.Sites[n]=s;
        i=cb+1;
    }
    return c;
}

/// <summary>
/// Escapes backslashes before quotes so the added escape characters are not escaped again; carriage
/// returns are dropped rather than encoded.
/// </summary>
static string E(string s){return s.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\n","\\n").Replace("\r","");}
/// <summary>
/// Undoes E for the sequences E produces: quotes, backslashes and newlines.
/// </summary>
static string U(string s){return s.Replace("\\\"","\"").Replace("\\\\","\\").Replace("\\n","\n");}

public static string E2(string s){return E(s);}
public static string XS2(string j,string k){return XS(j,k);}
public static int XI2(string j,string k,int d){return XI(j,k,d);}

/// <summary>
/// Returns the braced block starting at openBrace, braces included, or null if it never closes.
/// </summary>
public static string ExtractBlock(string s,int openBrace){int e=FB(s,openBrace);if(e<0)return null;return s.Substring(openBrace,e-openBrace+1);}

/// <summary>
/// A lighter parse that fills only the FTP connection and schedule fields for each site. It
/// performs no legacy split and reads no secrets, so the resulting SC objects carry defaults for
/// everything else.
/// </summary>
public static Dictionary<string,SC> ParseSitesBlock(string sitesJson){
    var map = new Dictionary<string,SC>();
    if (string.IsNullOrEmpty(sitesJson)) return map;
    int i = 0;
    while (i < sitesJson.Length) {
        int k1 = sitesJson.IndexOf('"', i); if (k1 < 0) break;
        int k2 = sitesJson.IndexOf('"', k1+1); if (k2 < 0) break;
        string n = U(sitesJson.Substring(k1+1, k2-k1-1));
        int ob = sitesJson.IndexOf('{', k2); if (ob < 0) break;
        int cb = FB(sitesJson, ob); if (cb < 0) break;
        string o = sitesJson.Substring(ob, cb - ob + 1);
        var s = new SC();
        s.Pr=XS(o,"\"pr\"")??"FTP"; s.En=XS(o,"\"en\"")??"None"; s.Ho=XS(o,"\"ho\"")??""; s.Po=XI(o,"\"po\"",21);
        s.Us=XS(o,"\"us\"")??""; s.Ro=XS(o,"\"ro\"")??"/";
        s.SL=XS(o,"\"sl\"")??"Every minute"; s.SS=XI(o,"\"ss\"",60);
        map[n] = s;
        i = cb + 1;
    }
    return map;
}

/// <summary>
/// Returns the content between the braces after key k, without the braces; null if the key or a
/// balanced block is missing.
/// </summary>
static string XB(string j,string k){int ki=j.IndexOf(k);if(ki<0)return null;int b=j.IndexOf('{',ki+k.Length);if(b<0)return null;int e=FB(j,b);if(e<0)return null;return j.Substring(b+1,e-b-1);}
/// <summary>
/// Returns the array content without its brackets, which is empty for [], or null when the key is
/// absent or the array never closes. Callers rely on this to tell an empty array from a missing
/// one.
/// </summary>
static string XArr(string j,string k){int ki=j.IndexOf(k);if(ki<0)return null;int b=j.IndexOf('[',ki+k.Length);if(b<0)return null;int d=0;bool ins=false;for(int i=b;i<j.Length;i++){char c=j[i];if(c=='"'){if(i==0||j[i-1]!='\\')ins=!ins;}if(!ins){if(c=='[')d++;else if(c==']'){d--;if(d==0)return j.Substring(b+1,i-b-1);}}}return null;}
/// <summary>
/// Finds the first occurrence of k anywhere in j, then the first quoted value after the next colon.
/// The closing quote is the first one not preceded by a backslash, and the value is unescaped
/// through U.
/// </summary>
static string XS(string j,string k){int ki=j.IndexOf(k);if(ki<0)return null;int c=j.IndexOf(':',ki+k.Length);if(c<0)return null;int q=j.IndexOf('"',c+1);if(q<0)return null;int e=q+1;for(;e<j.Length;e++){if(j[e]=='"'&&j[e-1]!='\\')break;}return U(j.Substring(q+1,e-q-1));}
/// <summary>
/// Collects digits and minus signs from the first digit after the colon until the next other
/// character. For example, "ss": 60, gives 60, and text that does not parse returns the default d.
/// </summary>
static int XI(string j,string k,int d){int ki=j.IndexOf(k);if(ki<0)return d;int c=j.IndexOf(':',ki+k.Length);if(c<0)return d;var sb=new StringBuilder();for(int i=c+1;i<j.Length;i++){char ch=j[i];if(char.IsDigit(ch)||ch=='-')sb.Append(ch);else if(sb.Length>0)break;}int r;return int.TryParse(sb.ToString(),out r)?r:d;}
/// <summary>
/// Returns the index of the brace that closes the one at o, ignoring braces inside quoted strings,
/// or -1 if the depth never returns to zero.
/// </summary>
static int FB(string s,int o){int d=0;bool ins=false;for(int i=o;i<s.Length;i++){char c=s[i];if(c=='"'){if(i==0||s[i-1]!='\\')ins=!ins;}if(!ins){if(c=='{')d++;else if(c=='}'){d--;if(d==0)return i;}}}return -1;}

}

// ── Logging ──────────────────────────────────────────────────────

public static class AppLog {
    /// <summary>
    /// Only these categories reach SnLog.Emit; the lookup is case-insensitive.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> _cloudForwardCategories =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            { "ui", "errors", "ota", "config", "user" };
    static string _dir;
    public static void Init(string logsDir) { _dir = logsDir; }

    /// <summary>
    /// In-flight and last-attempt tables are keyed by site name without regard to case, so "Site"
    /// and "site" share one slot; each table has its own lock.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> _vaultFetchInFlight =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    public static readonly object _vaultFetchLock = new object();
    public static readonly System.Collections.Generic.Dictionary<string, System.DateTime> _vaultLastReauthAttempt =
        new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
    public static readonly object _vaultReauthLock = new object();
    /// <summary>Dedup fetch vault-credential sequenziale per sito. NeedsReauth: retry ogni 5 min senza redeploy.</summary>
    public static bool TryMarkVaultFetchInFlight(string site) {
        // Returns true only to the caller that claims the site. That caller must call
        // ClearVaultFetchInFlight afterwards, or later fetches for the site are refused for the
        // life of the process. An empty name is always refused.
        if (string.IsNullOrEmpty(site)) return false;
        lock (_vaultFetchLock) {
            if (_vaultFetchInFlight.Contains(site)) return false;
            _vaultFetchInFlight.Add(site);
            return true;
        }
    }
    public static void ClearVaultFetchInFlight(string site) {
        if (string.IsNullOrEmpty(site)) return;
        lock (_vaultFetchLock) { _vaultFetchInFlight.Remove(site); }
    }
    /// <summary>
    /// The first call for a site records the time and returns true. Later calls return true only
    /// once intervalMinutes have passed, and each such call resets the clock: with the default 5,
    /// calls at minutes 0, 3 and 6 return true, false and true.
    /// </summary>
    public static bool ShouldRetryNeedsReauth(string site, int intervalMinutes = 5) {
        if (string.IsNullOrEmpty(site)) return false;
        lock (_vaultReauthLock) {
            System.DateTime last;
            if (!_vaultLastReauthAttempt.TryGetValue(site, out last)) {
                _vaultLastReauthAttempt[site] = System.DateTime.UtcNow;
                return true;
            }
            if ((System.DateTime.UtcNow - last).TotalMinutes < intervalMinutes) return false;
            _vaultLastReauthAttempt[site] = System.DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Same claim-and-clear and interval pattern as the fetch guards, but with separate tables and
    /// locks for uploads, so a running fetch never blocks an upload.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> _vaultStoreInFlight =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    public static readonly object _vaultStoreLock = new object();
    public static readonly System.Collections.Generic.Dictionary<string, System.DateTime> _vaultLastStoreAttempt =
        new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
    public static readonly object _vaultStoreThrottleLock = new object();

    /// <summary>Dedup manual upload-credential per sito.</summary>
    public static bool TryMarkVaultStoreInFlight(string site) {
        if (string.IsNullOrEmpty(site)) return false;
        lock (_vaultStoreLock) {
            if (_vaultStoreInFlight.Contains(site)) return false;
            _vaultStoreInFlight.Add(site);
            return true;
        }
    }
    public static void ClearVaultStoreInFlight(string site) {
        if (string.IsNullOrEmpty(site)) return;
        lock (_vaultStoreLock) { _vaultStoreInFlight.Remove(site); }
    }
    /// <summary>Throttle retry upload-credential: nessun nuovo tentativo finche' non e' passato l'intervallo.</summary>
    public static bool ShouldRetryVaultStore(string site, int intervalMinutes = 5) {
        // The time is recorded when the attempt is allowed, not when it succeeds, so a failed
        // upload still waits out the full interval.
        if (string.IsNullOrEmpty(site)) return false;
        lock (_vaultStoreThrottleLock) {
            System.DateTime last;
            if (!_vaultLastStoreAttempt.TryGetValue(site, out last)) {
                _vaultLastStoreAttempt[site] = System.DateTime.UtcNow;
                return true;
            }
            if ((System.DateTime.UtcNow - last).TotalMinutes < intervalMinutes) return false;
            _vaultLastStoreAttempt[site] = System.DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Categories outside the forward set produce nothing here; any exception from Emit is
    /// swallowed so logging never disturbs the caller.
    /// </summary>
    static void Write(string category, string msg) {
        if (_cloudForwardCategories.Contains(category)) {
            try {
                SnLog.Emit(
                    "applog." + category,
                    "applog_" + category,
                    EventClass.Observed,
                    category == "errors" ? EventLevel.Error : EventLevel.Info,
                    null, null, null, null, 0L,
                    new System.Collections.Generic.Dictionary<string, object>{{ "msg", msg }}
                );
            } catch { }
        }
    }

    public static void UI(string msg)     { Write("ui", msg); FO.Log("[UI] " + msg); }
    /// <summary>
    /// "ftp" is not in the forward set, so Write does nothing for it and no other call is made.
    /// </summary>
    public static void FTP(string msg)    { Write("ftp", msg); }
    public static void Error(string msg)  { Write("errors", msg); FO.Log("[ERROR] " + msg); }
    public static void OTA(string msg)    { Write("ota", msg); FO.Log("[OTA] " + msg); }
    public static void Config(string msg) { Write("config", msg); FO.Log("[CONFIG] " + msg); }
    public static void User(string msg)   { Write("user", msg); FO.Log("[USER] " + msg); }
}

/// <summary>Classifica un evento di trasferimento come in ingresso (verso questo PC).</summary>
public static class TLNorm {
    /// <summary>
    /// Null inputs count as empty. Type is matched in upper case and context in lower case, each by
    /// substring. For example, tipo "ftp-download" becomes "FTP-DOWNLOAD" and matches DOWNLOAD, and
    /// ctx "Event#12" becomes "event#12" and matches the prefix check.
    /// </summary>
    public static bool IsInbound(string tipo, string ctx) {
        var t = (tipo ?? "").ToUpperInvariant();
        var c = (ctx ?? "").ToLowerInvariant();
        if (t.Contains("DOWNLOAD") || t.Contains("SCARICA")) return true;
        if (t.Contains("RESTORE") || t.Contains("RIPRISTINO") || t.Contains("RIPRISTINAT")) return true;
        if (t.Contains("ELIMINA-LOCALE")) return true;
        if (c.Contains("remote-reconcile")) return true;
        if (c.Contains("manifest-restore")) return true;
        // Both the accented and unaccented spellings are checked, so either form in the context
        // classifies the event as inbound.
        if (c.Contains("integrità") || c.Contains("integrita")) return true;
        if (c.Contains("bootstrap")) return true;
        if (c.StartsWith("event#")) return true;
        return false;
    }
}
}
