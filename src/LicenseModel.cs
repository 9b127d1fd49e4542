/*
 * Tracks the desktop license for the signed-in account, mirrors it into a native access gate, and
 * publishes state, devices, subscriptions and issue text through Changed. Start loads the
 * configuration, builds the client and reads the local state. SignedInAsync binds the client to an
 * account and refreshes. Backend work goes through Run, which sets Busy, clears Issue, maps
 * failures to messages and re-reads local state. Sign-in, sign-out and Stop bump revision, and
 * every async step drops its result if revision changed or the model was stopped.
 */
using CrossInput.Platform;using Microsoft.Win32.SafeHandles;using System;using System.Diagnostics;using System.Linq;using System.Runtime.InteropServices;using System.Text;using System.Text.Json;using System.Threading.Tasks;
sealed class LicenseModel {
internal LicenseAccessGate Access{get;}=new(null,null);
TelroZoAuth? auth;DesktopLicenseClient? client;string? user;long revision,localRevision;bool stopped,retryActivation;DateTime nextAttempt;internal event Action Changed=delegate{};
internal DesktopLicenseState State{get;private set;}=new("noLicense",0,false,false,"");
/// <summary>
/// The gate is updated alongside State, so Allows follows every change made here; SetPreview
/// assigns State directly and leaves the gate as it was.
/// </summary>
void Apply(DesktopLicenseState value){Access.Replace(value);State=value;}
internal LicensedDevice[] Devices{get;private set;}=Array.Empty<LicensedDevice>();
internal int Limit{get;private set;}=5;internal bool Busy{get;private set;}
internal string Subscriptions{get;private set;}="";
internal string Issue{get;private set;}="";
internal bool Configured{get;private set;}
internal string[] Plans{get;private set;}=Array.Empty<string>();
/// <summary>
/// A null config returns with Configured false and no client. Any exception while loading or
/// building the client is reported through Issue. The local check is started without awaiting it.
/// </summary>
internal void Start(TelroZoAuth value,string origin){auth=value;try{var config=DesktopLicenseConfig.Load(origin);if(config is null)return;Plans=config.plans;Configured=true;client=new(auth!,config,new WindowsAuthTokenStore(origin,null,"license"));CheckLocalAsync();}catch{Configured=false;Issue=L10n.T("Nieprawidłowa konfiguracja licencji.");}}
/// <summary>
/// For the same account this only retries activation, once a failed attempt set retryActivation and
/// the 90-second back-off has passed. A new account bumps revision so in-flight work for the
/// previous one is discarded. The finally clears Busy only while this sign-in is still current, and
/// Run refuses to start while Busy, so refresh and activation must come after it.
/// </summary>
internal async Task SignedInAsync(string id,bool interactive=false){if(user==id){if(retryActivation&&!Busy&&DateTime.UtcNow>=nextAttempt)await ActivateAsync("activate");return;}if(client is null)return;retryActivation=false;var ticket=++revision;user=id;Busy=true;Apply(new("noLicense",0,false,false,""));Devices=Array.Empty<LicensedDevice>();Subscriptions="";Changed();try{await client!.BindAsync(id);}catch{Issue=L10n.T("Nie można zapisać stanu licencji.");return;}finally{if(ticket==revision&&!stopped){Busy=false;Changed();}}if(ticket==revision&&!stopped){await RefreshAsync();if(interactive&&ticket==revision&&!stopped)await ActivateAsync("activate");}}
/// <summary>
/// The result is applied only if neither revision nor localRevision moved during the await, so an
/// online operation started meanwhile wins. A failure falls back to noLicense. Changed is raised in
/// every case.
/// </summary>
internal async Task CheckLocalAsync(){if(Busy||stopped||client is null)return;var ticket=revision;var localTicket=localRevision;try{var state=await client!.LocalAsync();if(ticket==revision&&localTicket==localRevision&&!stopped)Apply(state);}catch{if(ticket==revision&&localTicket==localRevision&&!stopped){Apply(new("noLicense",0,false,false,""));Issue=L10n.T("Nie można zweryfikować licencji offline.");}}Changed();}
/// <summary>
/// Busy is reset here because the finally in Run skips that once revision has moved.
/// </summary>
internal async Task SignOutAsync(){revision++;user=null;Apply(new("noLicense",0,false,false,""));Devices=Array.Empty<LicensedDevice>();Subscriptions="";Changed();try{if(client is not null)await client.SignOutAsync();}catch{Issue=L10n.T("Nie można zapisać stanu licencji.");}Busy=false;Changed();}
/// <summary>
/// Makes two backend calls, one for billing status and one for devices. Statuses are labelled and
/// joined, for example "active" and "past_due" give "Aktywna, Zaległa płatność". Missing properties
/// throw and end up in Run's general failure message.
/// </summary>
internal Task RefreshAsync()=>Run(async(auth,id,ticket)=>{
var status=await auth.BackendAsync("billing/status","GET",null,id);using var doc=JsonDocument.Parse(status);
var statuses=string.Join(", ",doc.RootElement.GetProperty("subscriptions").EnumerateArray().Select(s=>Label(s.GetProperty("status").GetString()??"")));
using var devicesDoc=JsonDocument.Parse(await auth.BackendAsync("entitlements/devices","GET",null,id));var root=devicesDoc.RootElement;
var devices=JsonSerializer.Deserialize<LicensedDevice[]>(root.GetProperty("devices"))??Array.Empty<LicensedDevice>();
if(ticket==revision&&!stopped){Subscriptions=statuses;Devices=devices;Limit=root.GetProperty("activation_limit").GetInt32();}});
/// <summary>
/// Deactivation closes the gate before any network call. nextAttempt sets the back-off that
/// SignedInAsync checks before retrying.
/// </summary>
internal async Task ActivateAsync(string action){if(Busy||user is null||stopped)return;var stamp=revision;retryActivation=false;nextAttempt=DateTime.UtcNow.AddSeconds(90);if(action=="deactivate")Apply(new("noLicense",0,false,false,""));await Run(async(_,id,ticket)=>{
if(action=="deactivate")await client!.SignOutAsync();
var state=await client!.UpdateAsync(id,action);
// A successful call that still returns noLicense arms a retry on the next SignedInAsync for this
// account.
if(ticket==revision&&!stopped){Apply(state);retryActivation=action!="deactivate"&&state.Status=="noLicense";}});
// The refresh is skipped when Run reported an issue or the session changed.
if(stamp==revision&&!stopped&&Issue.Length==0)await RefreshAsync();}
/// <summary>
/// The returned URL must be absolute https on port 443 with no user info, and its host must match
/// the one expected for the path. Anything else throws, so the browser is never opened for it.
/// </summary>
internal Task OpenAsync(string path, string? plan=null)=>Run(async(auth,id,ticket)=>{using var d=JsonDocument.Parse(await auth.BackendAsync(path,"POST",plan is null?null:JsonSerializer.SerializeToUtf8Bytes(new{plan}),id));if(!Uri.TryCreate(d.RootElement.GetProperty("url").GetString(),UriKind.Absolute,out var u)||u.Scheme!="https"||u.Host!=(path=="billing/checkout"?"checkout.stripe.com":"billing.stripe.com")||u.Port!=443||u.UserInfo.Length!=0)throw new LicenseFailure(0,null);if(ticket==revision&&!stopped)Process.Start(new ProcessStartInfo(u.AbsoluteUri){UseShellExecute=true});});
/// <summary>
/// localRevision is bumped so a pending CheckLocalAsync cannot overwrite this operation's result.
/// license_required arms an automatic activation retry, while activation_limit only shows a
/// message. In the finally block Busy is cleared before CheckLocalAsync runs, because that method
/// returns early while Busy.
/// </summary>
async Task Run(Func<TelroZoAuth,string,long,Task> operation){if(Busy||stopped||!Configured||auth is null||user is null)return;Busy=true;localRevision++;Issue="";var ticket=revision;Changed();try{await operation(auth!,user!,ticket);}catch(LicenseFailure f) when(f.Code=="license_required"||f.Code=="activation_limit"){if(ticket==revision&&!stopped){retryActivation=f.Code=="license_required";Issue=L10n.T(retryActivation?"To konto nie ma aktywnej licencji. Po zakupie sprawdzimy płatność automatycznie.":"Wykorzystano 5 z 5 miejsc. Sprawdź zarejestrowane urządzenia.");}}catch{if(ticket==revision&&!stopped)Issue=L10n.T("Operacja licencji nie powiodła się. Odśwież stan lub sprawdź limit aktywacji.");}finally{if(ticket==revision&&!stopped){Busy=false;await CheckLocalAsync();Changed();}}}
internal static string Label(string status)=>L10n.T(status switch{
"active"=>"Aktywna","trial" or "trialing"=>"Okres próbny","grace"=>"Okres karencji","past_due"=>"Zaległa płatność","unpaid"=>"Nieopłacona","canceled"=>"Anulowana","paused"=>"Wstrzymana","incomplete"=>"Płatność nieukończona","incomplete_expired" or "expired"=>"Wygasła","revoked"=>"Cofnięta","noLicense"=>"Brak licencji",_=>"Nieznany status"});
/// <summary>
/// Runs only when no client exists. With scenario "limit" it builds five active devices whose keys
/// repeat '0' to '4' 64 times. Expiry is the current Unix seconds plus 604800, plus 0 for
/// "expired", and 0 for "signedOut" and "unconfigured".
/// </summary>
internal void SetPreview(string scenario){if(client is not null)return;Configured=scenario!="unconfigured";Plans=Configured?new[]{"monthly","yearly"}:Array.Empty<string>();var premium=scenario is "active" or "offline" or "limit" or "trial";var status=premium?(scenario=="trial"?"trial":"active"):scenario is "expired" or "revoked"?scenario:"noLicense";State=new(status,scenario is "signedOut" or "unconfigured"?0:(ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds()+(scenario=="expired"?0UL:604800),premium,premium,new string('a',64));Devices=scenario=="limit"?Enumerable.Range(0,5).Select(i=>new LicensedDevice{device_key=new((char)('0'+i),64),status="active",reserved_until=State.Expires}).ToArray():Array.Empty<LicensedDevice>();Issue=scenario=="offline"?L10n.T("Brak połączenia. Wyświetlono zapisane uprawnienie offline."):"";Subscriptions=Configured?Label("active"):"";}
/// <summary>
/// Replace with no state clears every feature bit in the gate. stopped makes later completions
/// ignore their results.
/// </summary>
internal void Stop(){Access.Replace();stopped=true;revision++;client?.Dispose();client=null;}
}
/// <summary>Natywny stan jedyny dla dostępu do dzielenia i schowka.</summary>
internal sealed class LicenseAccessGate{
/// <summary>
/// The lock serialises every native call on the handle.
/// </summary>
readonly Handle handle=new();readonly object sync=new();readonly Func<ulong> utc;readonly Func<ulong> tick;
/// <summary>
/// Both clocks are clamped at zero before conversion to ulong.
/// </summary>
internal LicenseAccessGate(Func<ulong>?utc=null,Func<ulong>?tick=null){this.utc=utc??(()=>(ulong)Math.Max(0L,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));this.tick=tick??(()=>(ulong)Math.Max(0L,Environment.TickCount64));}
/// <summary>
/// Bit 1 is sharing and bit 2 is clipboard, so a state with both gives 3 and a null state gives 0
/// with expiry 0.
/// </summary>
internal void Replace(DesktopLicenseState?state=null){lock(sync){if(!handle.IsInvalid)ci_license_gate_replace(handle,(byte)((state?.Sharing==true?1:0)|(state?.Clipboard==true?2:0)),state?.Expires??0,utc(),tick());}}
internal bool Allows(byte feature){lock(sync)return!handle.IsInvalid&&ci_license_gate_allows(handle,feature,utc(),tick());}
/// <summary>
/// A zero or -1 result from ci_license_gate_new marks the handle invalid, so Replace does nothing
/// and Allows returns false.
/// </summary>
sealed class Handle:SafeHandleZeroOrMinusOneIsInvalid{public Handle():base(true){SetHandle(ci_license_gate_new());}protected override bool ReleaseHandle(){ci_license_gate_free(handle);return true;}}
[DllImport("crossinput_core",CallingConvention=CallingConvention.Cdecl)]static extern nint ci_license_gate_new();
[DllImport("crossinput_core",CallingConvention=CallingConvention.Cdecl)]static extern void ci_license_gate_free(nint handle);
[DllImport("crossinput_core",CallingConvention=CallingConvention.Cdecl)]static extern void ci_license_gate_replace(Handle handle,byte features,ulong expires,ulong utc,ulong tick);
[DllImport("crossinput_core",CallingConvention=CallingConvention.Cdecl)][return:MarshalAs(UnmanagedType.I1)]static extern bool ci_license_gate_allows(Handle handle,byte feature,ulong utc,ulong tick);
}
