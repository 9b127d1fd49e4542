/*
 * Runs a two-way input-sharing session over a native connection, using a native ownership handle
 * whose state is owner, pending, sending, receiving or yielding. Peer topology frames set the
 * negotiated capability bits. A shared layout desk is then built either on the coordinator side
 * from both topologies or on the follower side from the coordinator's snapshot. Captured input is
 * queued through Publish and consumed by Pump, which routes pointer motion through the desk,
 * requests ownership at an edge, and encodes keys, scrolls and motion into frames. Pump must be
 * called repeatedly because it also enforces the 3000 ms timeouts, by throwing.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using CrossInput.Platform;
namespace CrossInput;
/// <summary>
/// The int flags queued, captureActive, ready and suspended, and the long lastReceived and
/// activeReceivingPointerLease, are touched only through Interlocked or Volatile because capture
/// callbacks read them. sendingPointerLease comes from our own selection request, and
/// receivingPointerLease comes from SelectReceivingPointer. activeReceivingPointerLease is nonzero
/// only while the pointer has entered during Receiving and the promiscuous pointer capability is
/// negotiated.
/// </summary>
internal sealed class DuplexSession:IDisposable{readonly nint connection,ownership;readonly ulong session;readonly Func<ulong> next;readonly Func<bool> allowed;readonly Action emergency;readonly RuntimeCommands? commands;readonly WindowsSourceOptions? sourceOptions;readonly ConcurrentQueue<CapturedInput> input=new();long editStarted;public SharedDesk? SharedLayout{get;private set;}SharedDesk? proposed;int queued,captureActive,ready,suspended;public ulong LocalGeneration{get;set;}=1;ulong sendingPointerLease,receivingPointerLease;long activeReceivingPointerLease;bool entryAwaitingAck,peerPointerClear=true;long pointerTransitionStarted;public bool CanEdit=>(negotiatedCapabilities&Native.DuplexCapLayoutProposal)!=0;bool PointerCommit=>(negotiatedCapabilities&Native.DuplexCapPointerConfirmV1)!=0;bool Yielding=>Native.ci_duplex_state(ownership)==Native.DuplexYielding;public bool Transitioning=>Pending||Yielding||entryAwaitingAck;long lastReceived=Environment.TickCount64;nint peerTopology,desk;WindowsInputCapture? capture;byte[]? request;Native.DeskStep pendingEntry;long requestedAt;int recoveryX,recoveryY;bool hasRecovery;CapturedInput pendingTiming;public long SentInputCount{get;private set;}public EventCategoryCounts SentCategories{get;private set;}public double CaptureToQueueMs=>captureToQueue.Milliseconds;public double QueueToSendMs=>queueToSend.Milliseconds;public double CaptureToSendMs=>CaptureToQueueMs+QueueToSendMs;public bool Supported{get;private set;}public bool Pending=>Native.ci_duplex_state(ownership)==Native.DuplexPending;public bool Sending=>Native.ci_duplex_state(ownership)==Native.DuplexSending;
public bool Receiving=>Native.ci_duplex_state(ownership)==Native.DuplexReceiving;
/// <summary>
/// False once the peer has been silent for 3000 ms: Received refreshes lastReceived, so a last
/// frame at tick 10000 keeps the session alive only while TickCount64 is below 13000.
/// </summary>
public bool SessionAlive=>!Suspended&&allowed()&&Environment.TickCount64-Interlocked.Read(ref lastReceived)<3000;
public bool Suspended=>Volatile.Read(ref suspended)!=0;
/// <summary>
/// A non-null path makes this side the coordinator, which builds, saves and publishes the layout.
/// Null makes it a follower, which only proposes layouts and applies snapshots.
/// </summary>
readonly string? coordinatorPath;
nint coordinatorLocal;
/// <summary>
/// Set only in Topology. Until then every test that needs a bit to be present is false, while
/// CanSend and CanReceive are true because the asymmetric bit is absent.
/// </summary>
uint negotiatedCapabilities;
readonly LatencyMean captureToQueue=new(),queueToSend=new();
/// <summary>
/// Throws if the native layer cannot create an ownership handle for the connection. next is called
/// once for every encoded frame to supply its sequence value.
/// </summary>
public DuplexSession(nint connection,ulong session,Func<ulong> next,Func<bool> allowed,Action emergency,RuntimeCommands? commands=null,WindowsSourceOptions? sourceOptions=null,string? coordinatorPath=null){this.connection=connection;this.session=session;this.next=next;this.allowed=allowed;this.emergency=emergency;this.commands=commands;this.sourceOptions=sourceOptions;this.coordinatorPath=coordinatorPath;ownership=Native.ci_duplex_new(connection);if(ownership==0)throw new InvalidOperationException("Authenticated ownership unavailable");}
/// <summary>
/// The new local topology handle is stored before the checks. If the method throws, the handle is
/// still owned here and is freed by a later call or by Dispose.
/// </summary>
public void InitializeCoordinator(nint local){if(coordinatorLocal!=0)Native.ci_topology_free(coordinatorLocal);coordinatorLocal=local;if(coordinatorPath==null||!Supported||(negotiatedCapabilities&Native.DuplexCapLayoutProposal)==0)throw new InvalidOperationException("Coordinator requires current bidirectional protocol");RebuildCoordinator();}
/// <summary>
/// ClearLayout runs first so that capture is stopped and queued input discarded before the old desk
/// is freed. The desk is then rebuilt from both topologies, published to the peer, and enabled.
/// </summary>
void RebuildCoordinator(){if(coordinatorPath==null||coordinatorLocal==0||peerTopology==0)throw new InvalidOperationException("Coordinator topology missing");ClearLayout();desk=Native.ci_desk_new(coordinatorLocal,peerTopology,coordinatorPath,Native.CI_LEFT,Native.CI_DESK_NO_PHYSICAL_MODIFIER);if(desk==0)throw new InvalidOperationException("Shared layout requires review");PublishCoordinator();EnableLayout();}
/// <summary>
/// The capture object is created only once and survives later rebuilds. ready is set last, so
/// CaptureAllowed stays false until the desk has been reset. PublishCoordinator parses the JSON
/// after the first 34 bytes of the snapshot as SharedLayout and sends the same bytes to the peer.
/// </summary>
void EnableLayout(){Native.ci_desk_reset(desk);capture??=new(Publish,() => Volatile.Read(ref captureActive)!=0,CaptureAllowed,Emergency,() => Interlocked.Read(ref activeReceivingPointerLease)!=0);Volatile.Write(ref ready,1);}void PublishCoordinator(){var buffer=new byte[16*1024];var size=Native.ci_desk_snapshot(desk,Native.ci_topology_generation(coordinatorLocal),Native.ci_topology_generation(peerTopology),session,next(),buffer,(nuint)buffer.Length);if(size<=0)throw new InvalidOperationException("Shared layout exceeds control limit");SharedLayout=JsonSerializer.Deserialize<SharedDesk>(buffer.AsSpan(34,checked((int)size)-34))??throw new InvalidOperationException("Invalid shared layout");SendFrame(buffer[..checked((int)size)]);}
/// <summary>
/// Accepted only while this side owns its input, capture is clear and no selection request is
/// pending. The modifier policy is forced to physical before saving. On success the desk is rebuilt
/// and republished; on failure the unchanged layout is republished, so the follower's comparison
/// sees a mismatch.
/// </summary>
void ApplyCoordinatorProposal(SharedDesk proposal){if(coordinatorPath==null||coordinatorLocal==0||peerTopology==0||Native.ci_duplex_state(ownership)!=Native.DuplexOwner||capture?.IsClear!=true||request!=null)throw new InvalidOperationException("Layout proposal outside idle authenticated session");var normalized=proposal.config with{modifier_policy="physical"};var bytes=JsonSerializer.SerializeToUtf8Bytes(normalized);var result=Native.ci_app_desk_save(coordinatorPath,bytes,(nuint)bytes.Length,coordinatorLocal,peerTopology,proposal.source_generation,proposal.target_generation);if(result==0)RebuildCoordinator();else PublishCoordinator();commands?.Complete(result==0?"Układ zapisany na obu urządzeniach.":"Układ odrzucony: wróć do sterowania lokalnego i sprawdź wspólne krawędzie.");}
/// <summary>
/// With the asymmetric bit absent both directions are allowed. With it present, the source bit
/// enables sending and the target bit enables receiving.
/// </summary>
bool CanSend=>(negotiatedCapabilities&Native.DuplexCapAsymmetric)==0||(negotiatedCapabilities&Native.DuplexCapSource)!=0;bool CanReceive=>(negotiatedCapabilities&Native.DuplexCapAsymmetric)==0||(negotiatedCapabilities&Native.DuplexCapTarget)!=0;
/// <summary>
/// Gates capture and routing. It repeats the 3000 ms freshness test of SessionAlive and also
/// requires an enabled layout, no editing in progress and permission to send.
/// </summary>
bool CaptureAllowed()=>commands?.Editing!=true&&CanSend&&Volatile.Read(ref ready)!=0&&!Suspended&&allowed()&&Environment.TickCount64-Interlocked.Read(ref lastReceived)<3000;
/// <summary>
/// Cursor visibility is prepared before the flag changes and refreshed after it. A failed refresh
/// throws only when the caller asked to wait. Emergency stops capture and sets suspended, so the
/// next Pump throws, and then runs the supplied callback.
/// </summary>
void CaptureActive(bool value,bool wait=false,bool restorePointer=true){capture?.PrepareCursorVisibility(restorePointer);Volatile.Write(ref captureActive,value?1:0);if(capture!=null&&!capture.RefreshCursorVisibility(wait,value,restorePointer)&&wait)throw new InvalidOperationException("Cursor visibility acknowledgement failed");}void Emergency(){CaptureActive(false);Volatile.Write(ref suspended,1);emergency();}
/// <summary>
/// Caps outstanding input at 128 items. The 129th call sees 129, undoes its increment and returns
/// false. Each accepted item is stamped with its queue time and the current receiving lease, which
/// Pump uses to choose a path.
/// </summary>
bool Publish(CapturedInput value){if(Interlocked.Increment(ref queued)>128){Interlocked.Decrement(ref queued);return false;}var stamp=Stopwatch.GetTimestamp();input.Enqueue(value with{CapturedAt=value.CapturedAt>0?value.CapturedAt:stamp,QueuedAt=stamp,MotionLease=(ulong)Interlocked.Read(ref activeReceivingPointerLease)});return true;}
public void Received()=>Interlocked.Exchange(ref lastReceived,Environment.TickCount64);
/// <summary>
/// Refused while ownership is active or changing, because the desk depends on the old peer
/// topology. The layout is cleared before that topology is freed. Supported requires the proposed
/// capability bit.
/// </summary>
public void Topology(byte[] frame,int length){if(Sending||Receiving||Transitioning||request!=null)throw new InvalidOperationException("Topology changed during owned session");ClearLayout();if(peerTopology!=0)Native.ci_topology_free(peerTopology);peerTopology=Native.ci_topology_decode(frame,(nuint)length);if(peerTopology==0)throw new InvalidOperationException("Invalid peer topology");negotiatedCapabilities=Native.ci_topology_capabilities(peerTopology);Supported=(negotiatedCapabilities&Native.DuplexCapProposed)!=0;}
/// <summary>
/// The JSON starts after the first 34 bytes of the frame. The coordinator accepts only proposals
/// and applies them at once. A follower accepts only authoritative layouts.
/// </summary>
public void Layout(byte[] frame,int length,nint local){if(!Supported||peerTopology==0||Sending||Receiving||Transitioning||request!=null)throw new InvalidOperationException("Shared layout without idle negotiated session");var received=JsonSerializer.Deserialize<SharedDesk>(frame.AsSpan(34,length-34))??throw new InvalidOperationException("Invalid desk JSON");if(coordinatorPath!=null){if(!received.proposal)throw new InvalidOperationException("Follower sent an authoritative layout");ApplyCoordinatorProposal(received);return;}
// A follower judges acceptance by comparing the serialized config it proposed, with the modifier
// policy forced to physical as the coordinator saves it, with the one the coordinator sent back.
if(received.proposal)throw new InvalidOperationException("Coordinator sent a proposal");if(proposed!=null){var accepted=JsonSerializer.Serialize(received.config)==JsonSerializer.Serialize(proposed.config with{modifier_policy="physical"});commands?.Complete(accepted?"Układ zapisany na obu urządzeniach.":"Układ odrzucony: wróć do sterowania lokalnego i sprawdź wspólne krawędzie.");proposed=null;}
// SharedLayout is replaced before the desk is rebuilt, so a snapshot that fails validation is
// still recorded even though the method throws with no desk.
SharedLayout=received;ClearLayout();desk=Native.ci_desk_from_snapshot(frame,(nuint)length,local,peerTopology);if(desk==0)throw new InvalidOperationException("Stale or invalid shared layout");EnableLayout();}
/// <summary>
/// Asks the native layer without changing state; BeginReceive performs the transition.
/// </summary>
public bool CanBeginReceive()=>CanReceive&&commands?.Editing!=true&&Native.ci_duplex_can_receive(ownership,false,capture?.IsClear??true);
/// <summary>
/// If our own request was pending when the peer's request won, that request is dropped. Capture is
/// stopped, queued input discarded and the desk reset, so nothing meant for the abandoned entry is
/// sent.
/// </summary>
public bool BeginReceive(){if(!CanReceive||(commands?.Editing??false))return false;var wasPending=Native.ci_duplex_state(ownership)==Native.DuplexPending;if(!Native.ci_duplex_receive(ownership,false,capture?.IsClear??true))return false;if(wasPending){request=null;CaptureActive(false);Drain();if(desk!=0)Native.ci_desk_reset(desk);}return true;}
/// <summary>
/// Under pointer commit, entering stops local capture and waits for the visibility acknowledgement
/// without restoring the pointer. ConfirmReceivingPointer then tells the peer the cursor arrived,
/// using the receiving lease, and throws if no entry is active.
/// </summary>
public void SetReceivingPointerEntered(bool entered){Interlocked.Exchange(ref activeReceivingPointerLease,entered&&Receiving&&(negotiatedCapabilities&Native.DuplexCapPromiscuousPointer)!=0?(long)receivingPointerLease:0);if(entered&&PointerCommit)CaptureActive(false,wait:true,restorePointer:false);}public void ConfirmReceivingPointer(){if(!PointerCommit)return;if(!Receiving||Interlocked.Read(ref activeReceivingPointerLease)==0)throw new InvalidOperationException("Cursor confirmation before entry");var frame=new byte[64];var n=Native.ci_pointer_entered_encode(receivingPointerLease,session,next(),frame,(nuint)frame.Length);if(n<=0)throw new InvalidOperationException("Cursor confirmation encode failed");SendFrame(frame[..checked((int)n)]);}
/// <summary>
/// The lease sits at bytes 34 to 41. The flag clears only when the native layer matches the lease,
/// so an unmatched confirmation leaves Pump to hit its 3000 ms transition timeout.
/// </summary>
public void ReceivePointerEntered(byte[] frame){if(!PointerCommit)throw new InvalidOperationException("Unnegotiated cursor confirmation");var lease=BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(34,8));if(entryAwaitingAck&&Native.ci_duplex_confirm_entry(ownership,lease))entryAwaitingAck=false;}
/// <summary>
/// Reads the lease at bytes 38 to 45 of the reply.
/// </summary>
public void SelectReceivingPointer(byte[] reply){receivingPointerLease=BinaryPrimitives.ReadUInt64BigEndian(reply.AsSpan(38,8));}
/// <summary>
/// Throws if the capability was not negotiated. Frames that arrive while capture is not allowed, or
/// that the native layer rejects for the sending lease, are dropped silently.
/// </summary>
public void ReceivePointerMotion(byte[] frame,int length){if((negotiatedCapabilities&Native.DuplexCapPromiscuousPointer)==0)throw new InvalidOperationException("Unnegotiated pointer motion");if(!CaptureAllowed()||!Native.ci_pointer_motion_applies(ownership,sendingPointerLease,negotiatedCapabilities,frame,(nuint)length))return;
// Byte 50 equal to 1 marks the peer pointer as clear. dx and dy are big-endian at bytes 42 and 46.
peerPointerClear=frame[50]==1;var dx=BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(42,4));var dy=BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(46,4));
// Zero motion is skipped. fromPeer makes RouteMotion use the unscaled remote path.
if(dx!=0||dy!=0)RouteMotion(new(Native.CI_POINTER_MOTION,dx,dy,0,0,0,peerPointerClear),fromPeer:true);}
public bool MatchesPointerReturn(byte[] frame,int length)=>SessionAlive&&(negotiatedCapabilities&Native.DuplexCapPromiscuousPointer)!=0&&Interlocked.Read(ref activeReceivingPointerLease)!=0&&Native.ci_pointer_return_applies(ownership,receivingPointerLease,negotiatedCapabilities,frame,(nuint)length);
public bool MatchesPointerPosition(byte[] frame,int length)=>SessionAlive&&Interlocked.Read(ref activeReceivingPointerLease)!=0&&Native.ci_pointer_position_applies(ownership,receivingPointerLease,negotiatedCapabilities,frame,(nuint)length);
/// <summary>
/// Reads the remote route, x and y at bytes 42, 46 and 50. The native desk turns them into a local
/// step, which is requested after queued input is discarded; no captured event triggered it, so
/// timing is default.
/// </summary>
public void ContinuePointerReturn(byte[] frame,uint localRoute){if(capture?.IsClear!=true||!CaptureAllowed())throw new InvalidOperationException("Input changed during pointer return");var remoteRoute=BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(42,4));var remoteX=BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(46,4));var remoteY=BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(50,4));if(!Native.ci_desk_capture_source(desk,localRoute))throw new InvalidOperationException("Pointer capture display changed");if(!Native.ci_desk_continue_remote(desk,remoteRoute,remoteX,remoteY,out var step))throw new InvalidOperationException("Invalid pointer return geometry");Drain();Request(step,default);}
/// <summary>
/// Without the promiscuous pointer capability, a plain yield event replaces the return frame.
/// </summary>
void SendPointerReturn(Native.DeskStep step){if((negotiatedCapabilities&Native.DuplexCapPromiscuousPointer)==0){Send(Native.CI_YIELD,0,0,0);return;}
// Under pointer commit, ownership moves to the advanced-position action and the transition clock
// starts. Pump then withholds input until confirmation arrives or 3000 ms pass.
var frame=new byte[64];var n=Native.ci_pointer_return_encode(sendingPointerLease,step.RouteId,step.X,step.Y,session,next(),frame,(nuint)frame.Length);if(n<=0)throw new InvalidOperationException("Pointer return encode failed");SendFrame(frame[..checked((int)n)]);if(PointerCommit){if(!Native.ci_duplex_action(ownership,Native.DuplexActionAdvancedPosition))throw new InvalidOperationException("Cursor return ownership failed");pointerTransitionStarted=Environment.TickCount64;}}
/// <summary>
/// The lease is cleared before the native yield action, and the transition clock starts only if
/// this side was receiving.
/// </summary>
public void ReleaseReceive(){SetReceivingPointerEntered(false);receivingPointerLease=0;if(Receiving){Native.ci_duplex_action(ownership,Native.DuplexYielding);pointerTransitionStarted=Environment.TickCount64;}if(desk!=0)Native.ci_desk_reset(desk);}
/// <summary>
/// Replies are ignored when no request is pending. A busy peer abandons the request: capture stops
/// with a wait, ownership yields, and queued input is discarded.
/// </summary>
public void SelectionReply(byte[] frame,int length){if(request==null)return;if(!Native.ci_selection_acknowledges(request,(nuint)request.Length,frame,(nuint)length)){if(Native.ci_selection_is_busy(request,(nuint)request.Length,frame,(nuint)length)){request=null;CaptureActive(false,wait:true);Native.ci_duplex_action(ownership,Native.DuplexYielding);pointerTransitionStarted=Environment.TickCount64;Native.ci_desk_reset(desk);Drain();return;}
// An acknowledged request still yields if local input became unclear or capture is no longer
// allowed. Otherwise ownership enters. Under pointer commit, queued input is kept and
// entryAwaitingAck holds it back until the peer confirms the sending lease. ENTER carries the
// pending route and point.
throw new InvalidOperationException("Reverse selection rejected or stale");}request=null;if(capture?.IsClear!=true||!CaptureAllowed()){CaptureActive(false,wait:true);Send(Native.CI_YIELD,0,0,0);Native.ci_duplex_action(ownership,Native.DuplexYielding);pointerTransitionStarted=Environment.TickCount64;Native.ci_desk_reset(desk);Drain();return;}if(!Native.ci_duplex_action(ownership,Native.DuplexActionEntering))throw new InvalidOperationException("Late ownership acknowledgement");if(!PointerCommit)Drain();entryAwaitingAck=PointerCommit;pointerTransitionStarted=Environment.TickCount64;if(PointerCommit&&!Native.ci_duplex_await_entry(ownership,sendingPointerLease))throw new InvalidOperationException("Cursor confirmation gate failed");Send(Native.CI_ENTER,checked((int)pendingEntry.RouteId),pendingEntry.X,pendingEntry.Y);ObserveTiming(pendingTiming);CaptureActive(true);}
/// <summary>
/// Requires the native transition into requesting, so a second request while one is outstanding
/// throws.
/// </summary>
void Request(Native.DeskStep step,CapturedInput timing){if(!Native.ci_duplex_action(ownership,Native.DuplexActionRequesting))throw new InvalidOperationException("Input owner is busy");var buffer=new byte[16*1024];var size=Native.ci_selection_request(peerTopology,LocalGeneration,step.RouteId,session,next(),buffer,(nuint)buffer.Length);if(size<=0)throw new InvalidOperationException("Reverse selection unavailable");
// The outgoing lease is read from bytes 38 to 45 of the encoded request. The trimmed copy is kept
// so SelectionReply can match the reply. Under pointer commit, capture is activated with a wait
// before the frame is sent.
sendingPointerLease=BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(38,8));peerPointerClear=true;request=buffer[..checked((int)size)];pendingEntry=step;pendingTiming=timing;requestedAt=Environment.TickCount64;if(PointerCommit)CaptureActive(true,wait:true);SendFrame(request);}
/// <summary>
/// A draft request is confirmed only when the session is fully idle, and queued input is discarded
/// in that case. A taken edit goes straight to ApplyCoordinatorProposal on the coordinator.
/// </summary>
public void Pump(){if(commands?.DraftRequested==true){var quiescent=allowed()&&CanEdit&&Native.ci_duplex_state(ownership)==Native.DuplexOwner&&!Sending&&!Receiving&&!Transitioning&&request==null&&capture?.IsClear==true;if(quiescent)Drain();commands.ConfirmEdit(quiescent);}var edit=commands?.Take();if(edit!=null){if(!CanEdit||Sending||Receiving||Transitioning||request!=null||capture?.IsClear!=true)throw new InvalidOperationException("Layout edit requires idle clear negotiated session");if(coordinatorPath!=null){var authoritative=JsonSerializer.Deserialize<SharedDesk>(edit)??throw new InvalidOperationException("Invalid layout proposal");ApplyCoordinatorProposal(authoritative);return;}
// A follower remembers its proposal so Layout can compare the reply with it, then sends it and
// starts the 3000 ms confirmation clock.
proposed=JsonSerializer.Deserialize<SharedDesk>(edit);var buffer=new byte[16*1024];var size=Native.ci_desk_proposal_encode(edit,(nuint)edit.Length,session,next(),buffer,(nuint)buffer.Length);if(size<=0)throw new InvalidOperationException("Invalid layout proposal");Drain();SendFrame(buffer[..checked((int)size)]);editStarted=Environment.TickCount64;}
// Each timeout uses a >= comparison: an edit started at tick 10000 fails on the first Pump at tick
// 13000 or later.
if(proposed!=null&&Environment.TickCount64-editStarted>=3000)throw new InvalidOperationException("Layout confirmation timeout");if(Suspended)throw new InvalidOperationException("Emergency return");if(Yielding||entryAwaitingAck){if(Environment.TickCount64-pointerTransitionStarted>=3000)throw new InvalidOperationException("Cursor transition confirmation timeout");}if(request!=null&&Environment.TickCount64-requestedAt>=3000)throw new InvalidOperationException("Reverse selection timeout");
// Nothing is dequeued while the entry is pending, yielding or unconfirmed; otherwise at most 64
// items are handled per call. queued drops even for discarded items. While receiving, only items
// with the current lease are forwarded as motion. While sending, keys are remapped and scroll is
// scaled per thousand: 120 with scale 1500 becomes 180. The loop stops as soon as a transition
// begins.
if(Pending||Yielding||entryAwaitingAck)return;int count=0;while(count++<64&&input.TryDequeue(out var value)){Interlocked.Decrement(ref queued);if(!CaptureAllowed()||desk==0)continue;var owned=Native.ci_duplex_state(ownership);var before=SentInputCount;if(owned==Native.DuplexReceiving){if(value.MotionLease==0||value.MotionLease!=receivingPointerLease)continue;var frame=new byte[64];var size=Native.ci_pointer_motion_encode(value.MotionLease,value.Kind==Native.CI_POINTER_MOTION?value.A:0,value.Kind==Native.CI_POINTER_MOTION?value.B:0,value.Clear,session,next(),frame,(nuint)frame.Length);if(size<=0)throw new InvalidOperationException("Pointer motion encode failed");SendFrame(frame[..checked((int)size)]);}else{if(value.MotionLease!=0)continue;if(value.Kind==Native.CI_POINTER_MOTION)RouteMotion(value);else if(owned==Native.DuplexSending){var one=value.A;var two=value.B;if(value.Kind==Native.CI_KEY)one=sourceOptions!=null?sourceOptions.MapPhysicalUsage(one):checked(Native.ci_map_source_modifier((ushort)one,(byte)two,Native.CI_LEFT,Native.ci_desk_modifier(desk)));if(value.Kind==Native.CI_SCROLL){var scroll=Native.ci_desk_scroll_scale(desk);one=checked((int)((long)one*scroll/1000));two=checked((int)((long)two*scroll/1000));}Send(value.Kind,one,two,value.C);}}if(SentInputCount>before)ObserveTiming(value);if(Transitioning)break;}}
/// <summary>
/// The pointer counts as controllable only when the event, the peer pointer and local capture are
/// all clear.
/// </summary>
void RouteMotion(CapturedInput value,bool fromPeer=false){var state=Native.ci_duplex_state(ownership);var controllable=value.Clear&&peerPointerClear&&capture?.IsClear==true;
// An owner routes motion locally, and only a request step starts an ownership request.
if(state==Native.DuplexOwner){if(!Native.ci_desk_local_motion(desk,value.X,value.Y,value.A,value.B,value.Clear,out var step))throw new InvalidOperationException("Local routing failed");if(step.Kind==Native.CI_DESK_REQUEST){
// The position that crossed the edge is kept so Dispose can move the cursor back to it.
recoveryX=value.X;
recoveryY=value.Y;
hasRecovery=true;
// Local motion uses scaled routing when that capability exists; peer motion never does. A peer
// return yields at once without pointer commit. A rejection yields and then requests again. A
// position step sends an absolute frame, counted in the ENTER category, or raw motion otherwise.
Request(step,value);}}else if(Sending){if(!(!fromPeer&&(negotiatedCapabilities&Native.DuplexCapScaledPointerV2)!=0?Native.ci_desk_scaled_remote_motion(desk,value.A,value.B,controllable,out var step):Native.ci_desk_remote_motion(desk,value.A,value.B,controllable,out step)))throw new InvalidOperationException("Remote routing failed");if(step.Kind==Native.CI_DESK_PEER_RETURN){SendPointerReturn(step);if(!PointerCommit){CaptureActive(false);Native.ci_duplex_action(ownership,Native.DuplexYielding);pointerTransitionStarted=Environment.TickCount64;WindowsInputInjector.MoveAbsolute(step.X,step.Y);}hasRecovery=false;Drain();}else if(step.Kind==Native.CI_DESK_REJECT){Send(Native.CI_YIELD,0,0,0);CaptureActive(false);Native.ci_duplex_action(ownership,Native.DuplexYielding);pointerTransitionStarted=Environment.TickCount64;Request(step,value);}else if(step.Kind==Native.CI_DESK_POSITION){if((negotiatedCapabilities&Native.DuplexCapScaledPointerV2)!=0){var frame=new byte[64];var n=Native.ci_pointer_position_encode(sendingPointerLease,step.RouteId,step.X,step.Y,session,next(),frame,(nuint)frame.Length);if(n<=0)throw new InvalidOperationException("Shared pointer encode failed");SendFrame(frame[..checked((int)n)]);SentInputCount++;SentCategories=SentCategories.Observe(Native.CI_ENTER);}else Send(Native.CI_POINTER_MOTION,value.A,value.B);}}}
/// <summary>
/// Both intervals are converted with Stopwatch.Frequency, and the queue-to-send interval ends at
/// the time of this call.
/// </summary>
void ObserveTiming(CapturedInput value){captureToQueue.Observe(value.CapturedAt,value.QueuedAt,Stopwatch.Frequency);queueToSend.Observe(value.QueuedAt,Stopwatch.GetTimestamp(),Stopwatch.Frequency);}
/// <summary>
/// Input kinds in the pointer-to-key range are refused unless this side is sending. Ticks become
/// nanoseconds: 5 ticks at a frequency of 10,000,000 give 500.
/// </summary>
void Send(ushort kind,int a=0,int b=0,int c=0){if(kind>=Native.CI_POINTER_MOTION&&kind<=Native.CI_KEY&&!Sending)throw new InvalidOperationException("Input before active ownership");var frame=new byte[64];var timestamp=(ulong)(Stopwatch.GetTimestamp()*(1_000_000_000.0/Stopwatch.Frequency));var size=Native.ci_encode_event(session,next(),timestamp,kind,a,b,c,frame,(nuint)frame.Length);if(size<=0)throw new InvalidOperationException("Input encode failed");SendFrame(frame[..checked((int)size)]);if(kind>=Native.CI_POINTER_MOTION&&kind<=Native.CI_KEY){SentInputCount++;SentCategories=SentCategories.Observe(kind);}}
/// <summary>
/// Any send while the session is disallowed, or any nonzero native result, ends with an exception.
/// </summary>
void SendFrame(byte[] frame){if(!allowed()||Native.ci_connection_send(connection,frame,(nuint)frame.Length)!=0)throw new InvalidOperationException("Duplex transport failed");}
/// <summary>
/// Drain keeps queued equal to the queue length. ClearLayout makes capture not allowed first, then
/// stops it and discards input before freeing the desk.
/// </summary>
void Drain(){while(input.TryDequeue(out _))Interlocked.Decrement(ref queued);}void ClearLayout(){Volatile.Write(ref ready,0);CaptureActive(false);Drain();if(desk!=0)Native.ci_desk_free(desk);desk=0;}
/// <summary>
/// Teardown first disables capture so no input is queued, then restores the recorded cursor
/// position while ignoring the listed failures, and finally frees the desk, both topologies and the
/// ownership handle.
/// </summary>
public void Dispose(){commands?.Complete("Sesja zakończona; lokalne wejście przywrócone. Sprawdź układ po ponownym połączeniu.");Interlocked.Exchange(ref activeReceivingPointerLease,0);Volatile.Write(ref ready,0);CaptureActive(false);capture?.Dispose();capture=null;if(hasRecovery){try{WindowsInputInjector.MoveAbsolute(recoveryX,recoveryY);}catch(Exception exception)when(exception is Win32Exception or InvalidOperationException or ArgumentException){}}ClearLayout();if(coordinatorLocal!=0)Native.ci_topology_free(coordinatorLocal);if(peerTopology!=0)Native.ci_topology_free(peerTopology);Native.ci_duplex_free(ownership);}}
