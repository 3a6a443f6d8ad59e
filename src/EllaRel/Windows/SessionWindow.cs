/*
 * Runs one remote-desktop session in a window: it builds the toolbar and image surface, asks the
 * server to start a session, then drives three dispatcher timers until the session ends. The poll
 * timer requests one frame at a time and shows it, decoding H.264 packets through the video
 * decoder or still images on the thread pool. The input timer sends queued mouse, keyboard, chat
 * and clipboard events in batches. The watchdog pauses or ends the session when frames stop
 * arriving. Every await captures sessionId, recoveryEpoch and displayEpoch first and compares them
 * afterwards, so replies that belong to an older session, recovery cycle or display are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using EllaRel.Transport;

namespace EllaRel.Windows {
public class SessionWindow : Window {
 /// <summary>
 /// Gates polling and input: while Active, input is blocked and Poll waits for Ready; Expired makes
 /// the watchdog end the session.
 /// </summary>
 readonly ConnectionRecovery recovery = new ConnectionRecovery();
 /// <summary>
 /// Incremented by Start and by every PauseConnection; async work that started under an older value
 /// discards its reply.
 /// </summary>
 int recoveryEpoch;
 /// <summary>
 /// Incremented by Start and by each display switch, so frames requested for the previous display
 /// are ignored by Poll.
 /// </summary>
 long displayEpoch;
 readonly Client client;
 readonly Computer computer;
 string sessionId;
 /// <summary>
 /// ended is set by Finish and cleared by Start; active turns true on the first "active" poll
 /// reply; polling, sending and starting stop overlapping timer ticks or clicks from re-entering
 /// Poll, Flush and Start while an await is pending.
 /// </summary>
 bool ended, active, polling, sending, closing, starting;
 /// <summary>
 /// Sequence of the last frame handled, sent with each view request; set to -1 after a pause or a
 /// video fallback.
 /// </summary>
 long sequence;
 /// <summary>
 /// Task of the most recent remote stop call. ReconnectIfEnded awaits it so a new start is not
 /// requested before the previous stop has finished.
 /// </summary>
 Task lastStop = Task.FromResult(0);
 Image screen;
 TextBlock status, metrics, message;
 Button retry;
 Button full;
 Border surface;
 ToggleButton viewOnly, annotationMode;
 /// <summary>
 /// True only while CompletePointerGesture releases capture, so PointerCaptureLost does not treat
 /// that normal release as lost input.
 /// </summary>
 bool completingPointerGesture;
 readonly LatestInputQueue events = new LatestInputQueue();
 /// <summary>
 /// Latest pointer move only; each MouseMove overwrites it, and the input tick queues it at most
 /// once per tick.
 /// </summary>
 Dictionary<string, object> movement;
 DispatcherTimer poll = new DispatcherTimer(), input = new DispatcherTimer(DispatcherPriority.Input), watchdog = new DispatcherTimer();
 readonly SessionFrameClock frameClock;
 /// <summary>
 /// Timestamp at which the current frames-per-second window began; frameCount counts frames shown
 /// since then.
 /// </summary>
 long measure;
 int frameCount;
 bool binaryFrames;
 double fps, requestMs;
 WindowStyle oldStyle;
 ResizeMode oldResize;
 WindowState oldState;
 bool fullscreen;
 string pendingClipboard;
 ComboBox displays, quality;
 Button clipboard, chat, files, sas;
 TextBox inlineChat;
 /// <summary>
 /// displayBuilding suppresses SelectionChanged while the list is filled in code; waitingDisplay
 /// makes Poll skip frames until one arrives for wantedDisplay.
 /// </summary>
 bool displayBuilding, waitingDisplay;
 int wantedDisplay;
 /// <summary>
 /// Highest chat message id already appended, so repeated replies do not duplicate messages.
 /// </summary>
 long lastMessage;
 HashSet<string> capabilities = new HashSet<string>();
 /// <summary>
 /// Joined text of the last display list, used to rebuild the combo box only when the list really
 /// changes.
 /// </summary>
 string displaySignature = "";
 TextBox chatHistory;
 Window chatWindow;
 FileTransferWindow fileWindow;
 readonly DispatcherTimer clipboardTimer = new DispatcherTimer();
 /// <summary>
 /// Last observed local clipboard state; null means no baseline has been taken yet, so the next
 /// check only records one.
 /// </summary>
 string clipboardFingerprint;
 bool clipboardBusy;
 readonly List<string> chatLines = new List<string>();
 WindowsVideoDecoder videoDecoder;

 /// <summary>
 /// Passes null as the elapsed-time source; the internal overload lets a caller supply its own.
 /// </summary>
 public SessionWindow(Client api, Computer device) : this(api, device, null) {}
 /// <summary>
 /// Builds the UI in a fixed order: viewOnly must exist before BuildExtras, which attaches more
 /// handlers to it, and the mouse handlers below use annotationMode and displays, which BuildExtras
 /// creates before any of those events can fire.
 /// </summary>
 internal SessionWindow(Client api, Computer device, Func<long> elapsedMilliseconds) {
  frameClock = new SessionFrameClock(elapsedMilliseconds);
 Ui.Apply(this);
 client=api; computer=device; Title=device.name+" · Connect"; Width=1120; Height=760; MinWidth=850; MinHeight=450;
 FontFamily=new FontFamily("Segoe UI"); Background=new SolidColorBrush(Color.FromRgb(10,17,28)); Foreground=Brushes.White; WindowStartupLocation=WindowStartupLocation.CenterScreen;
 DockPanel root=new DockPanel(); Content=root;
 StackPanel top=new StackPanel(){Background=new SolidColorBrush(Color.FromRgb(24,48,72)),FlowDirection=FlowDirection.LeftToRight}; DockPanel.SetDock(top,Dock.Top); root.Children.Add(top);
 StackPanel customTools=new StackPanel(){Orientation=Orientation.Horizontal,Height=52,FlowDirection=FlowDirection.LeftToRight}; top.Children.Add(customTools);
 Button disconnect=SessionToolButton("\uE711","Disconnect"); disconnect.Foreground=Ui.Brush("#FF8C94"); disconnect.Click+=async (s,e)=>await Stop("Disconnected"); customTools.Children.Add(disconnect);
 retry=SessionToolButton("\uE72C","Reconnect"); retry.IsEnabled=false; retry.Click+=async (s,e)=>await Start(); customTools.Children.Add(retry);
 full=SessionToolButton("\uE740","Full screen · F11"); full.Click+=(s,e)=>ToggleFull(); customTools.Children.Add(full);
 status=Ui.Text("Preparing to connect",13); status.Margin=new Thickness(16,7,12,7); status.Foreground=new SolidColorBrush(Color.FromRgb(190,211,235)); top.Children.Add(status);
 metrics=Ui.Text("Primary display · Fit to window · F11 for full screen · Ctrl+Alt+Shift+Q to disconnect",12); metrics.Margin=new Thickness(12,9,12,9); metrics.Foreground=new SolidColorBrush(Color.FromRgb(172,190,214)); DockPanel.SetDock(metrics,Dock.Bottom); root.Children.Add(metrics);
 Grid holder=new Grid(); root.Children.Add(holder);
 surface=new Border(){Background=Brushes.Black}; holder.Children.Add(surface);
 screen=new Image(){Stretch=Stretch.Fill,Focusable=true,Visibility=Visibility.Hidden,Cursor=Cursors.Arrow};
 Viewbox fit=new Viewbox(){Stretch=Stretch.Uniform,Child=screen};
 ScrollViewer scrolling=new ScrollViewer(){Content=fit,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled}; surface.Child=scrolling;
 Button size=SessionToolButton("\uE8A7","Fit to window / 100% view");
 // Toggles between uniform fit with scrollbars off and Stretch.None with scrollbars; because Poll
 // sizes the image to the bitmap's pixel size, Stretch.None shows it at 100%.
 size.Click+=(s,e)=>{bool fitMode=fit.Stretch==Stretch.Uniform; fit.Stretch=fitMode?Stretch.None:Stretch.Uniform; scrolling.VerticalScrollBarVisibility=scrolling.HorizontalScrollBarVisibility=fitMode?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled; size.ToolTip=fitMode?"Return to fit-to-window":"100% view with scrolling";};
 customTools.Children.Add(size);
 // Checking view-only calls Release, so keys or buttons held at that moment are released on the
 // remote side.
 viewOnly=new ToggleButton(){Content=SessionGlyph("\uE890"),ToolTip="View only",Width=50,Height=52,Padding=new Thickness(0),Margin=new Thickness(0),Background=Brushes.Transparent,Foreground=new SolidColorBrush(Color.FromRgb(198,217,235)),BorderBrush=new SolidColorBrush(Color.FromRgb(48,76,103)),BorderThickness=new Thickness(0,0,1,0),Cursor=Cursors.Hand}; viewOnly.Checked+=(s,e)=>{Release(); viewOnly.Background=Ui.Brush("#315B7E");}; viewOnly.Unchecked+=(s,e)=>viewOnly.Background=Brushes.Transparent; customTools.Children.Add(viewOnly);
 BuildExtras(customTools);
 message=Ui.Text("Sending connection request…",19); message.HorizontalAlignment=HorizontalAlignment.Center; message.VerticalAlignment=VerticalAlignment.Center; message.Margin=new Thickness(35); message.TextAlignment=TextAlignment.Center; holder.Children.Add(message);
 // Ticks every 16 ms, but Poll returns at once while a request is in flight, so at most one view
 // request is outstanding.
 poll.Interval=TimeSpan.FromMilliseconds(16); poll.Tick+=async (s,e)=>await Poll();
 // A pending move is queued here rather than on every MouseMove, which limits moves to about one
 // per 16 ms tick before Flush sends the queue.
 input.Interval=TimeSpan.FromMilliseconds(16); input.Tick+=async (s,e)=>{if(movement!=null){Queue(movement);movement=null;} await Flush();};
 watchdog.Interval=TimeSpan.FromSeconds(1); watchdog.Tick+=(s,e)=>CheckFrameWatchdog();
 // Stores coordinates scaled by InputGeometry against the image's rendered size; nothing is sent
 // until the input tick.
 screen.MouseMove+=(s,e)=>{if(CanInput()){Point p=e.GetPosition(screen);movement=InputGeometry.Pointer("move",p.X,p.Y,screen.ActualWidth,screen.ActualHeight);}};
 // In annotation mode every press is swallowed, and a left click sends only an annotation carrying
 // the selected display id, or wantedDisplay when nothing is selected. Otherwise the image takes
 // focus so key events reach it and captures the mouse so the release arrives even outside it.
 screen.MouseDown+=(s,e)=>{if(annotationMode.IsChecked==true){if(CanPoint()&&e.ChangedButton==MouseButton.Left){Dictionary<string,object> a=Pointer(e,"annotation");a["display"]=displays.SelectedItem is DisplayInfo?((DisplayInfo)displays.SelectedItem).id:wantedDisplay;Queue(a);}e.Handled=true;return;}if(!CanInput())return;int b=ButtonIndex(e.ChangedButton);if(b<0)return;screen.Focus();screen.CaptureMouse();Dictionary<string,object> x=Pointer(e,"button");x["button"]=b;x["down"]=true;Queue(x);e.Handled=true;};
 // The capture is released only when all three buttons are up, which keeps a multi-button drag
 // captured until it ends.
 screen.MouseUp+=(s,e)=>{if(!CanInput())return;int b=ButtonIndex(e.ChangedButton);if(b<0)return;Dictionary<string,object> x=Pointer(e,"button");x["button"]=b;x["down"]=false;Queue(x);if(e.LeftButton==MouseButtonState.Released&&e.RightButton==MouseButtonState.Released&&e.MiddleButton==MouseButtonState.Released)CompletePointerGesture();e.Handled=true;};
 // The delta is clamped to ±1200, so a fast scroll reporting 2400 is sent as 1200.
 screen.MouseWheel+=(s,e)=>{if(!CanInput())return;Dictionary<string,object> x=Pointer(e,"wheel");x["delta"]=Math.Max(-1200,Math.Min(1200,e.Delta));Queue(x);e.Handled=true;};
 // Alt combinations arrive as Key.System with the real key in SystemKey. Only virtual-key codes 8
 // to 222 are forwarded, and autorepeat downs are dropped so the remote sees one down per press.
 // F11 is left for the window handler.
 screen.PreviewKeyDown+=(s,e)=>{if(!CanInput())return;if(e.Key==Key.F11)return;int key=KeyInterop.VirtualKeyFromKey(e.Key==Key.System?e.SystemKey:e.Key);if(key>=8&&key<=222&&!e.IsRepeat)Queue(new Dictionary<string,object>{{"type","key"},{"key",key},{"down",true}});e.Handled=true;};
 // Key ups have no repeat check, so every release in range is sent.
 screen.PreviewKeyUp+=(s,e)=>{if(!CanInput()||e.Key==Key.F11)return;int key=KeyInterop.VirtualKeyFromKey(e.Key==Key.System?e.SystemKey:e.Key);if(key>=8&&key<=222)Queue(new Dictionary<string,object>{{"type","key"},{"key",key},{"down",false}});e.Handled=true;};
 // Losing focus, losing capture or deactivating the window all release held input, so no key or
 // button stays pressed remotely.
 screen.LostKeyboardFocus+=(s,e)=>Release();
 screen.LostMouseCapture+=(s,e)=>PointerCaptureLost();
 Deactivated+=(s,e)=>Release();
 // Preview events tunnel from the window down, so these shortcuts run before the image's own key
 // handler and work even when the image has no focus.
 PreviewKeyDown+= async (s,e)=>{
  if(e.Key==Key.F11){ToggleFull();e.Handled=true;return;}
  if(e.Key==Key.Q && Keyboard.Modifiers==(ModifierKeys.Control|ModifierKeys.Alt|ModifierKeys.Shift)){e.Handled=true;await Stop("Disconnected with keyboard shortcut");}
 };
 Loaded+= async (s,e)=>await Start();
 // closing is set before Stop so Finish keeps Reconnect disabled and any in-flight Start or Poll
 // bails out.
 Closing+=(s,e)=>{closing=true;Stop("Window closed");};
 L.Apply(this);}
 internal void ShutdownAndStop() {
 Close();
 }
 internal bool IsEnded {
 get { return ended; }
 }
 /// <summary>
 /// The checks run again after awaiting lastStop because the window may close or a session may
 /// start while that await yields.
 /// </summary>
 internal async Task ReconnectIfEnded() {
 if(!ended || closing) return;
  await lastStop;
 if(!ended || closing) return;
 await Start();
 }
 Button SessionToolButton(string glyph,string tooltip){
 return new Button(){Content=SessionGlyph(glyph),ToolTip=L.Translate(tooltip),Width=50,Height=52,Padding=new Thickness(0),Margin=new Thickness(0),Background=Brushes.Transparent,Foreground=new SolidColorBrush(Color.FromRgb(198,217,235)),BorderBrush=new SolidColorBrush(Color.FromRgb(48,76,103)),BorderThickness=new Thickness(0,0,1,0),Cursor=Cursors.Hand};
 }
 TextBlock SessionGlyph(string glyph){
 return new TextBlock(){Text=glyph,FontFamily=new FontFamily("Segoe MDL2 Assets"),FontSize=20,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
 }
  /// <summary>
  /// Same gate as CanInput except that view-only is ignored and the annotation capability is
  /// required.
  /// </summary>
  bool CanPoint() {
  return active && !ended && !closing && !recovery.Active && frameClock.Fresh && screen.Visibility==Visibility.Visible && !waitingDisplay && capabilities.Contains("annotation-pointer-v1");
  }
  /// <summary>
  /// Input needs an approved, non-recovering session with a fresh frame on screen, no pending
  /// display switch, and neither view-only nor annotation mode on.
  /// </summary>
  bool CanInput() {
  return active && !ended && !closing && !recovery.Active && frameClock.Fresh && screen.Visibility==Visibility.Visible && !waitingDisplay && viewOnly.IsChecked!=true && annotationMode.IsChecked!=true;
  }
  /// <summary>
  /// Runs each second. Order matters: an expired recovery or a 60-second frame timeout ends the
  /// session, while a frame that exists but is no longer fresh only pauses it.
  /// </summary>
  void CheckFrameWatchdog() {
  if(ended || closing) return;
  if(recovery.Expired) {
   Stop("Connection could not recover. Please reconnect.");
  return;
  }
  if(active && frameClock.Expired) {
   Stop("No usable image received for 60 seconds. Check the Agent and reconnect.");
  return;
  }
  if(active && frameClock.HasFrame && !frameClock.Fresh && !recovery.Active) {
   PauseConnection();
  }
  }
  /// <summary>
  /// Maps Left to 0, Middle to 1 and Right to 2; X buttons get -1, which the mouse handlers ignore.
  /// </summary>
  int ButtonIndex(MouseButton button) { switch(button) { case MouseButton.Right:return 2; case MouseButton.Middle:return 1; case MouseButton.Left:return 0; } return -1; }
 Dictionary<string,object> Pointer(MouseEventArgs e,string type){Point p=e.GetPosition(screen);return InputGeometry.Pointer(type,p.X,p.Y,screen.ActualWidth,screen.ActualHeight);}
  /// <summary>
  /// A pending move is queued before any other event so order is kept, for example a click lands
  /// after the move that preceded it. Once 128 events wait, the connection pauses and the new event
  /// is dropped because PauseConnection clears the queue.
  /// </summary>
  void Queue(Dictionary<string,object> data){
  if(!active || ended) return;
  if(movement!=null && data["type"].ToString()!="move"){events.Enqueue(movement);movement=null;}
  if(events.Count>=128) {PauseConnection();return;}
  events.Enqueue(data);
 }
 /// <summary>
 /// Drops pending input and sends a single release event at once instead of waiting for the next
 /// input tick.
 /// </summary>
 void Release(){movement=null;events.Clear();if(active && !ended){events.Enqueue(new Dictionary<string,object>{{"type","release"}});Flush();}}
  void CompletePointerGesture(){
  completingPointerGesture=true;
  try{screen.ReleaseMouseCapture();}finally{completingPointerGesture=false;}
  }
  void PointerCaptureLost(){
  if(!completingPointerGesture) Release();
  }
 /// <summary>
 /// A challenge is exactly a 403 with one of these two reasons; any other error is not treated as a
 /// password request.
 /// </summary>
 internal static bool IsDevicePasswordChallenge(ApiException error) {
  return error != null && error.Status == 403 &&
    (error.Reason == "device_password_required" || error.Reason == "device_password_invalid");
 }
 /// <summary>
 /// Returns null when cancelled. Connect closes the dialog only with a non-empty password, and the
 /// box is cleared in finally after the value has been read.
 /// </summary>
 string AskDevicePassword(bool incorrect) {
  Window dialog = new Window{Title="Computer access password",Owner=this,Width=430,SizeToContent=SizeToContent.Height,
  ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Ui.Brush("#EFF6FC"),
  Foreground=Ui.Ink,FontFamily=FontFamily,FontSize=14};
  StackPanel panel=new StackPanel{Margin=new Thickness(24)};dialog.Content=panel;
  panel.Children.Add(new TextBlock{
   Text=(incorrect?"Incorrect password. Try again.\n\n":"")+
    "Enter the Connect access password for "+computer.name+". This is not your Windows password.",
   TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
  PasswordBox input=new PasswordBox{MaxLength=256,Height=36,Margin=new Thickness(0,0,0,14)};
  panel.Children.Add(input);
  Button ok=Ui.Button("Connect");ok.IsDefault=true;
  ok.Click+=(s,e)=>{if(input.Password.Length>0)dialog.DialogResult=true;};
  panel.Children.Add(ok);
  Button cancel=Ui.Button("Cancel");cancel.IsCancel=true;panel.Children.Add(cancel);
  dialog.Loaded+=(s,e)=>input.Focus();
  try{return dialog.ShowDialog()==true?input.Password:null;}finally{input.Clear();}
 }
 /// <summary>
 /// Sends up to seven requests: the first without a password, then one after each of up to six
 /// entries. On the seventh challenge, attempt equals 6, the loop breaks and the error is thrown.
 /// The password is removed from the request and the local variable cleared after every send. Other
 /// API errors propagate, and cancelling the dialog or closing the window throws
 /// OperationCanceledException, which Start shows through Finish.
 /// </summary>
 async Task<Reply> RequestStart(string replacement=null) {
  string devicePassword=null;
  const int kMaxPasswordEntriesPerConnect=6;
  for(int attempt=0;attempt<=kMaxPasswordEntriesPerConnect;++attempt) {
   if(ended||closing) throw new OperationCanceledException("Connection cancelled");
   Dictionary<string,object> request=new Dictionary<string,object> {
    {"deviceId",computer.id},{"clientCursor",true},{"videoCodec",WindowsVideoDecoder.Available?"h264":null}
   };
   if(replacement!=null) request["replaceSessionId"]=replacement;
   if(devicePassword!=null) request["devicePassword"]=devicePassword;
   ApiException challenge=null;
   try {
    return await client.Send<Reply>("/api/remote/start",request);
   } catch(ApiException error) {
    if(!IsDevicePasswordChallenge(error)) throw;
    challenge=error;
   } finally {
    if(request.ContainsKey("devicePassword")) request.Remove("devicePassword");
    devicePassword=null;
   }
   if(ended||closing) throw new OperationCanceledException("Connection cancelled");
   if(attempt==kMaxPasswordEntriesPerConnect) break;
   devicePassword=AskDevicePassword(challenge.Reason=="device_password_invalid");
   if(devicePassword==null) throw new OperationCanceledException("Connection cancelled");
  }
  throw new InvalidOperationException("Too many access password attempts. Wait one minute and reconnect.");
 }
 async Task Start() {
  // Refuses to start while a poll, an input send, a close or another start is in progress.
  if(polling||sending||closing||starting) return;
  starting = true;
  // Resets every per-session field and bumps both epochs so replies still in flight from the
  // previous session are discarded.
  annotationMode.IsChecked=false; annotationMode.IsEnabled=false; CloseVideo(); ResetExtras(); recovery.Reset(); recoveryEpoch++; displayEpoch++; ended=false; active=false; sessionId=null; sequence=0; frameClock.Reset();events.Clear();movement=null;frameCount=0;fps=0;
  measure=frameClock.Timestamp; retry.IsEnabled=false; message.Text="Sending connection request…"; message.Visibility=Visibility.Visible; screen.Source=null;screen.Visibility=Visibility.Hidden;status.Text="Connecting to "+computer.name;
  try {
  Reply result;
  try { result=await RequestStart(); }
  catch(ApiException blocking) {
   // Only a 409 concurrent_limit reply that names a blocking session can be replaced; anything
   // else, or a No answer, goes to the catch below.
   if(blocking.Status!=409 || blocking.Reason!="concurrent_limit" || string.IsNullOrEmpty(blocking.SessionId)) throw;
   string who=string.IsNullOrWhiteSpace(blocking.Email)?"another user":blocking.Email;
   string where=string.IsNullOrWhiteSpace(blocking.ComputerName)?"another computer":blocking.ComputerName;
   // The limit shown is at least 1, so a missing limit of 0 reads as one license.
   var choice=MessageBox.Show(this,"All "+Math.Max(1,blocking.Limit)+" concurrent licenses are in use.\n\nConnected user: "+who+"\nComputer: "+where+"\n\nDisconnect that session and continue?","Concurrent license in use",MessageBoxButton.YesNo,MessageBoxImage.Question);
   if(choice!=MessageBoxResult.Yes) throw blocking;
   result=await RequestStart(blocking.SessionId);
  }
  // If the window closed or the start was cancelled during the request, the newly created remote
  // session is stopped at once.
  if(closing || ended) {await client.Remote("stop",result.sessionId);return;}
  SetCapabilities(result.capabilities);binaryFrames=result.capabilities!=null&&Array.IndexOf(result.capabilities,"binary-frames-v1")>=0;
  sessionId=result.sessionId; status.Text="Waiting for the remote computer"; message.Text="Connection request sent.\nIf the deployment policy requires approval, approve it in the Agent window.";
  // Timers start only after sessionId is set, since Poll and Flush do nothing without it.
  poll.Start(); input.Start(); watchdog.Start();
  } catch(Exception ex) {Finish(ex.Message);}
  finally { starting=false; retry.IsEnabled=ended && !closing; }
 }
  async Task Poll() {
  if(polling||ended||closing||sessionId==null||!recovery.Ready) return;
  // Values captured before the await are compared after each await to detect a stop, a new
  // session, a pause or a display switch.
  polling=true;string id=sessionId;int epoch=recoveryEpoch;long screenEpoch=displayEpoch;string controlFailure=null;
  try {
  Stopwatch watch=Stopwatch.StartNew();
  Reply result=await client.Remote(binaryFrames?"view-binary":"view",id,new Dictionary<string,object>{{"sequence",sequence},{"waitForFrame",true}});
  // Round-trip time of the view request, shown in the metrics line.
  requestMs=watch.Elapsed.TotalMilliseconds;
  if(ended||closing||sessionId!=id||epoch!=recoveryEpoch||screenEpoch!=displayEpoch) return;
  if(result.state=="closed") {Finish(result.reason??"Connection ended");return;}
  // A pending reply hides the image and clears input; the active branch below does not run for it.
  if(result.state=="pending") WaitForApproval();
  if(result.state=="active") {
   ReceiveExtras(result);
   // The first active reply starts the frame clock, so the watchdog's frame timeout counts from
   // approval.
   if(!active) {active=true;frameClock.Begin();status.Text="Connection approved — waiting for a frame";message.Text="Connection approved — waiting for the first frame";}
  // Replies without image data, or frames from another display while a switch is pending, leave
  // sequence unchanged.
  if((result.rawVideoPacket==null&&result.rawFrame==null&&result.frame==null)||(waitingDisplay&&result.display!=wantedDisplay)) return;
  BitmapSource bitmap=null;
  // The decoder is created on first use. Any decode error closes it, releases input and asks the
  // server to fall back; sequence -1 and the return mean the next poll waits for a new image.
  if(result.rawVideoPacket!=null) {
   bool fallback=false;
   try { if(videoDecoder==null) videoDecoder=new WindowsVideoDecoder(); bitmap=await videoDecoder.DecodeAsync(result.rawVideoPacket); }
   catch { fallback=true; }
   if(fallback) {
    if(ended||closing||sessionId!=id||epoch!=recoveryEpoch||screenEpoch!=displayEpoch) return;
    CloseVideo(); Release(); frameClock.ExpectFrame();
    Reply fallbackResult=await client.Remote("video-fallback",id);
    if(ended||closing||sessionId!=id||epoch!=recoveryEpoch||screenEpoch!=displayEpoch) return;
    if(fallbackResult.state!="active") {Finish(fallbackResult.reason??"Connection ended");return;}
    sequence=-1; status.Text="Video compatibility mode — waiting for a fresh image"; return;
   }
  } else {
   // A still image closes the decoder so a later video packet starts with a new one; decoding runs
   // on the thread pool and the frozen bitmap can be used back on the UI thread.
   CloseVideo();
   bitmap=await Task.Run(()=>DecodeFrame(result));
  }
  if(ended||closing||sessionId!=id||epoch!=recoveryEpoch||screenEpoch!=displayEpoch) return;
  // A null bitmap still advances sequence, so the same data is not requested again.
  if(bitmap==null) { sequence=result.sequence; return; }
  waitingDisplay=false;
  // The first good frame during recovery sends a release before input resumes; if a send is in
  // progress, the next frame tries again. recovery.Reset then lets input through.
  if(recovery.Active) {
   if(sending) return;
   Reply state=await client.Remote("input",id,new Dictionary<string,object>{{"events",new[]{new Dictionary<string,object>{{"type","release"}}}}});
   if(ended||closing||sessionId!=id||epoch!=recoveryEpoch||screenEpoch!=displayEpoch) return;
   if(state.state!="active") {Finish(state.reason??"Connection ended");return;}
   recovery.Reset();
  }
  // The image is sized to the bitmap's pixels and the Viewbox scales it, which is what the 100%
  // view relies on.
  screen.Opacity=1;screen.Width=bitmap.PixelWidth;screen.Height=bitmap.PixelHeight;screen.Source=bitmap;screen.Visibility=Visibility.Visible;message.Visibility=Visibility.Collapsed;
  // Frames are counted until at least a second has passed; for example 45 frames over 1.5 s gives
  // 30.0 frames per second, and the window restarts.
  frameClock.Presented(); sequence=result.sequence; frameCount++; double seconds=(frameClock.Timestamp-measure)/1000.0;
  if(seconds>=1) {fps=frameCount/seconds;frameCount=0;measure=frameClock.Timestamp;}
  status.Text="Connected · "+computer.name; metrics.Text=(result.rawVideoPacket!=null?"H.264 · ":"JPEG · ")+string.Format("{0}×{1} · {2:0.0} frames/second · display request {3:0} ms · {4:mm\\:ss} · select the screen to type",bitmap.PixelWidth,bitmap.PixelHeight,fps,requestMs,frameClock.Duration);
  }
  } catch(Exception ex) {
 // Errors matter only for the same live session; transient API errors pause while recovery has
 // time left, others stop the session. Stop runs after finally so polling is already cleared.
 if(!ended && sessionId==id) {
  if(IsTransient(ex) && !recovery.Expired) {
   PauseConnection();
  } else controlFailure=ex.Message;
 }
 } finally {polling=false;}
  if(controlFailure!=null)await Stop(controlFailure);
 }
 /// <summary>
 /// Sends up to four batches of 64 per call, at most 256 events, and re-checks session and epoch
 /// before each batch.
 /// </summary>
 async Task Flush() {
  if(sending||ended||sessionId==null||events.Count==0||recovery.Active) return;
  sending=true;string id=sessionId;int epoch=recoveryEpoch;string fault=null;
  try {
  for(int i=0;i<4&&!ended&&!closing&&id==sessionId&&epoch==recoveryEpoch&&!recovery.Active&&events.Count>0;++i){
   // When the queue reports its contents expired, the connection pauses instead of sending stale
   // input.
   if(events.Expired) {PauseConnection();break;}
   List<Dictionary<string,object>> batch=new List<Dictionary<string,object>>();
   while(events.Count>0&&batch.Count<64)batch.Add(events.Dequeue());
   Reply state=await client.Remote("input",id,new Dictionary<string,object>{{"events",batch}});
   if(ended||closing||id!=sessionId||epoch!=recoveryEpoch) break;
   if(state.state!="active") {fault=state.reason??"Connection is not active";break;}
  }
  } catch(Exception ex) {
   if(!ended && sessionId==id && epoch==recoveryEpoch) {
    if(IsTransient(ex)&&!recovery.Expired) PauseConnection(); else fault=ex.Message;
   }
  } finally {sending=false;}
  if(fault!=null)await Stop(fault);
 }
  /// <summary>
  /// Only API errors with a status that ConnectionRecovery calls transient count; other exceptions
  /// end the session.
  /// </summary>
  static bool IsTransient(Exception ex) { ApiException api=ex as ApiException; return api!=null && ConnectionRecovery.TransientStatus(api.Status); }
  /// <summary>
  /// Returns to the pre-approval state: no image, no input and a reset frame clock, while polling
  /// continues.
  /// </summary>
  void WaitForApproval() {
  CloseVideo();active=false;recovery.Reset();frameClock.Reset();movement=null;events.Clear();screen.ReleaseMouseCapture();screen.Source=null;screen.Visibility=Visibility.Hidden;
  message.Text="Waiting for approval on the remote computer";message.Visibility=Visibility.Visible;status.Text=message.Text;
  }
  /// <summary>
  /// Bumping recoveryEpoch invalidates in-flight Poll and Flush replies, and the image is dimmed to
  /// 0.55 until Poll shows a new frame at full opacity.
  /// </summary>
  void PauseConnection() {
  CloseVideo();
  recovery.Failed();recoveryEpoch++;frameClock.ExpectFrame();movement=null;events.Clear();sequence=-1;screen.ReleaseMouseCapture();
  message.Text="Network interrupted — control paused, reconnecting…";message.Visibility=Visibility.Visible;status.Text="Reconnecting";screen.Opacity=.55;
  }
 /// <summary>
 /// Prefers raw bytes and falls back to base64 text. The header is probed with DelayCreation to
 /// reject images over 8192 px per side or 32,000,000 pixels before a full decode; 7680×4320 is
 /// 33,177,600 pixels and is rejected even though both sides fit. The stream is rewound, loaded
 /// with OnLoad so it can be disposed, then frozen.
 /// </summary>
 static BitmapImage DecodeFrame(Reply result) {
  BitmapImage image=new BitmapImage();
  using(MemoryStream memory=new MemoryStream(result.rawFrame??Convert.FromBase64String(result.frame)))
  {BitmapDecoder decoder=BitmapDecoder.Create(memory,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None);BitmapFrame probed=decoder.Frames[0];if(probed.PixelWidth>8192||probed.PixelHeight>8192||(long)probed.PixelWidth*probed.PixelHeight>32000000L)throw new InvalidDataException("Screen image exceeds the supported size");memory.Position=0;image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=memory;image.EndInit();image.Freeze();}
  return image;
 }
 /// <summary>
 /// Tears down only local state; Reconnect stays disabled while closing or while Start is running,
 /// and Start's finally sets it itself.
 /// </summary>
 void Finish(string reason){CloseVideo(); recovery.Reset(); frameClock.Reset(); ended=true;active=false;poll.Stop();input.Stop();watchdog.Stop();events.Clear();movement=null;screen.ReleaseMouseCapture();screen.Source=null;screen.Visibility=Visibility.Hidden;waitingDisplay=false;pendingClipboard=null;displays.IsEnabled=quality.IsEnabled=clipboard.IsEnabled=chat.IsEnabled=inlineChat.IsEnabled=false;message.Text=reason;message.Visibility=Visibility.Visible;status.Text=reason;retry.IsEnabled=!closing&&!starting;}
 /// <summary>
 /// sessionId is cleared right after Finish so Poll, Flush and callbacks see the session change;
 /// errors from the remote stop call are ignored.
 /// </summary>
 async Task Stop(string reason) {
 Finish(reason); string sid=sessionId; sessionId=null;
 lastStop=StopRemote(sid);
 await lastStop;
 }
 async Task StopRemote(string sid) {
 if(sid!=null) { try { await client.Remote("stop",sid); } catch {} }
 }
  /// <summary>
  /// Saves style, resize mode and state before going borderless and maximized; leaving sets Normal
  /// first, restores style and resize mode, then the saved state.
  /// </summary>
  void ToggleFull(){
  if(!fullscreen){oldStyle=WindowStyle;oldResize=ResizeMode;oldState=WindowState;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;WindowState=WindowState.Maximized;full.ToolTip="Exit full screen · F11";}
  else{WindowState=WindowState.Normal;WindowStyle=oldStyle;ResizeMode=oldResize;WindowState=oldState;full.ToolTip="Full screen · F11";}
  fullscreen=!fullscreen;
  }
  string ChatPlaceholder {get {return L.T("Type a message…","Type a message…");}}
  void BuildExtras(Panel panel){
  annotationMode=new ToggleButton{Name="annotationPointer",Content="◎",FontSize=26,Width=50,Height=52,IsEnabled=false,ToolTip=L.T("Visual pointer · click the image to highlight without moving the remote mouse","Visual pointer · click the image to highlight without moving the remote mouse"),Background=Brushes.Transparent,Foreground=Brushes.White};
  // Entering or leaving annotation mode releases held input, and leaving also asks the remote to
  // clear annotations when supported.
  annotationMode.Checked+=(s,e)=>{Release();annotationMode.Background=Ui.Brush("#315B7E");screen.Cursor=Cursors.Cross;};
  annotationMode.Unchecked+=(s,e)=>{
  Release();annotationMode.Background=Brushes.Transparent;screen.Cursor=Cursors.Arrow;
  if(active&&capabilities.Contains("annotation-pointer-v1"))Queue(new Dictionary<string,object>{{"type","annotation-clear"}});
  };
  panel.Children.Add(annotationMode);
  displays=new ComboBox{Width=94,Height=36,Margin=new Thickness(6,8,3,8),VerticalContentAlignment=VerticalAlignment.Center,ToolTip="Select display",IsEnabled=false};panel.Children.Add(displays);
  // Ignored while the list is rebuilt in code. The display epoch is bumped so in-flight frames are
  // dropped, and the image stays hidden until a frame for wantedDisplay arrives.
  displays.SelectionChanged+=(s,e)=>{
  if(displayBuilding||!active||displays.SelectedItem==null)return;
  displayEpoch++;CloseVideo();Release();
  wantedDisplay=((DisplayInfo)displays.SelectedItem).id;waitingDisplay=true;frameClock.ExpectFrame();screen.Visibility=Visibility.Hidden;
  message.Text="Switching display…";message.Visibility=Visibility.Visible;
  Queue(new Dictionary<string,object>{{"type","display"},{"id",wantedDisplay}});
  };
  quality=new ComboBox{ItemsSource=new[]{"Fast","Balanced","Sharp"},SelectedIndex=1,Width=88,Height=36,Margin=new Thickness(3,8,6,8),VerticalContentAlignment=VerticalAlignment.Center,ToolTip="Fast: low bandwidth and shortest video queue; JPEG longest edge 960 px. Balanced: normal quality. Sharp: maximum detail. Lower quality improves responsiveness on slow links; it does not change the remote desktop settings.",IsEnabled=false};panel.Children.Add(quality);
  // The selected index maps directly to the profile names, so Balanced at index 1 sends
  // "balanced".
  quality.SelectionChanged+=(s,e)=>{if(active&&capabilities.Contains("quality"))Queue(new Dictionary<string,object>{{"type","quality"},{"profile",new[]{"fast","balanced","sharp"}[quality.SelectedIndex]}});};
  clipboard=SessionToolButton("\uE8C8","Send text from the clipboard");clipboard.IsEnabled=false;
  // Accepts 1 to 16,000 characters; any clipboard exception shows the busy message.
  clipboard.Click+=(s,e)=>{
  if(!CanInput())return;
  try{
   string text=Clipboard.ContainsText()?Clipboard.GetText():"";
   if(text.Length==0||text.Length>16000){MessageBox.Show(this,L.T("Copy text up to 16,000 characters.","Copy text up to 16,000 characters."),L.T("Clipboard","Clipboard"));return;}
   Func<bool> confirmSend=()=>MessageBox.Show(this,L.T("Send the clipboard text to ","Send the clipboard text to ")+computer.name+L.T("? Do not send passwords or information you did not intend to share.","? Do not send passwords or information you did not intend to share."),L.T("Send text","Send text"),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes;
   SendConfirmedClipboard(text,confirmSend);
  }catch{MessageBox.Show(this,L.T("The clipboard is busy. Try again.","The clipboard is busy. Try again."));}
  };panel.Children.Add(clipboard);
  // Only one file window exists; its session provider returns null once the session is inactive or
  // ended.
  files=SessionToolButton("\uE8B7","File transfer");files.IsEnabled=false;files.Click+=(s,e)=>{
  if(fileWindow!=null) {fileWindow.Activate();return;}
  fileWindow=new FileTransferWindow(client,()=>active&&!ended?sessionId:null,computer.name,capabilities.Contains("file-hash-v1")){Owner=this};
  fileWindow.Closed+=(x,y)=>fileWindow=null;fileWindow.Show();};panel.Children.Add(files);
  sas=new Button{Content="Ctrl\nAlt\nDel",ToolTip=L.T("Send secure Ctrl+Alt+Del","Send secure Ctrl+Alt+Del"),Width=62,Height=52,Padding=new Thickness(0),Margin=new Thickness(0),Background=Brushes.Transparent,Foreground=new SolidColorBrush(Color.FromRgb(198,217,235)),BorderBrush=new SolidColorBrush(Color.FromRgb(48,76,103)),BorderThickness=new Thickness(0,0,1,0),FontSize=10,Cursor=Cursors.Hand,IsEnabled=false};
  // Ctrl+Alt+Del is queued only with input allowed, the capability present and the user's
  // confirmation.
  sas.Click+=(s,e)=>{if(CanInput()&&capabilities.Contains("secure-attention-v1")&&MessageBox.Show(this,L.T("Send Ctrl+Alt+Del to the remote computer?","Send Ctrl+Alt+Del to the remote computer?"),"Connect",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)Queue(new Dictionary<string,object>{{"type","sas"}});};panel.Children.Add(sas);
  chat=SessionToolButton("\uE8BD","Open chat history");chat.IsEnabled=false;chat.Click+=(s,e)=>ShowChat();panel.Children.Add(chat);
  inlineChat=new TextBox{Width=260,Height=36,Margin=new Thickness(8),Padding=new Thickness(10,0,10,0),VerticalContentAlignment=VerticalAlignment.Center,MaxLength=2000,Text=ChatPlaceholder,Foreground=Ui.Muted,Background=Ui.Brush("#EAF1F8"),FlowDirection=L.Flow,IsEnabled=false};panel.Children.Add(inlineChat);
  // The placeholder is real text, so it is cleared on focus and put back when the box is left
  // empty.
  inlineChat.GotKeyboardFocus+=(s,e)=>{if(inlineChat.Text==ChatPlaceholder){inlineChat.Clear();inlineChat.Foreground=Ui.Ink;}};
  inlineChat.LostKeyboardFocus+=(s,e)=>{if(string.IsNullOrWhiteSpace(inlineChat.Text)){inlineChat.Text=ChatPlaceholder;inlineChat.Foreground=Ui.Muted;}};
  // Enter sends, while Shift+Enter falls through to the text box.
  inlineChat.KeyDown+=(s,e)=>{if(e.Key==Key.Return && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)){SendInlineChat();e.Handled=true;}};
  // Adds to the handlers set in the constructor; unchecking re-enables these buttons only when the
  // session is active and supports them.
  viewOnly.Checked+=(s,e)=>{clipboard.IsEnabled=sas.IsEnabled=false;};viewOnly.Unchecked+=(s,e)=>{clipboard.IsEnabled=active&&capabilities.Contains("clipboard");sas.IsEnabled=active&&capabilities.Contains("secure-attention-v1");};
  // Checks the local clipboard every 600 ms for the window's whole lifetime; ClipboardTick itself
  // decides whether anything is sent.
  clipboardTimer.Interval=TimeSpan.FromMilliseconds(600);clipboardTimer.Tick+=(s,e)=>ClipboardTick();clipboardTimer.Start();
  Closed+=(s,e)=>{clipboardTimer.Stop();if(chatWindow!=null)chatWindow.Close();if(fileWindow!=null)fileWindow.Close();};
  }
  /// <summary>
  /// Session and epoch are captured before the modal confirmation and checked again after it,
  /// because the session may change while the dialog is open.
  /// </summary>
  void SendConfirmedClipboard(string text,Func<bool> confirm){
  if(!CanInput()||sessionId==null||!capabilities.Contains("clipboard") || string.IsNullOrEmpty(text) || text.Length>16000 || confirm==null)return;
  string id=sessionId;int epoch=recoveryEpoch;
  if(!confirm())return;
  if(sessionId!=id||recoveryEpoch!=epoch||!CanInput()||!capabilities.Contains("clipboard"))return;
  Queue(new Dictionary<string,object>{{"type","clipboard-set"},{"text",text}});
  }
 /// <summary>
 /// A null list becomes empty, and annotation mode is switched off when the capability is missing.
 /// </summary>
 void SetCapabilities(string[] list) {
  capabilities=new HashSet<string>(list??new string[0]);
  annotationMode.IsEnabled=capabilities.Contains("annotation-pointer-v1");
  if(!annotationMode.IsEnabled)annotationMode.IsChecked=false;
 }
  /// <summary>
  /// displayBuilding wraps the list reset so SelectionChanged does not start a display switch.
  /// </summary>
  void ResetExtras(){waitingDisplay=false;pendingClipboard=null;clipboardFingerprint=null;clipboardBusy=false;lastMessage=0;displaySignature="";displayBuilding=true;displays.ItemsSource=null;quality.SelectedIndex=1;displayBuilding=false;displays.IsEnabled=quality.IsEnabled=clipboard.IsEnabled=chat.IsEnabled=inlineChat.IsEnabled=files.IsEnabled=sas.IsEnabled=false;inlineChat.Text=ChatPlaceholder;inlineChat.Foreground=Ui.Muted;capabilities.Clear();chatLines.Clear();if(chatHistory!=null)chatHistory.Clear();}
 /// <summary>
 /// Enables controls from the capability set, rebuilds the display list only when its signature
 /// changes so the selection is not reset on every poll, and appends only chat messages newer than
 /// lastMessage.
 /// </summary>
 void ReceiveExtras(Reply result) {
  annotationMode.IsEnabled=active&&capabilities.Contains("annotation-pointer-v1");
  displays.IsEnabled=capabilities.Contains("display");quality.IsEnabled=capabilities.Contains("quality");clipboard.IsEnabled=capabilities.Contains("clipboard")&&viewOnly.IsChecked!=true;files.IsEnabled=capabilities.Contains("file-transfer-v1");sas.IsEnabled=capabilities.Contains("secure-attention-v1")&&viewOnly.IsChecked!=true;chat.IsEnabled=inlineChat.IsEnabled=capabilities.Contains("chat");
  DisplayInfo[] list=result.displays??new DisplayInfo[0];string signature=string.Join("|",list.Select(d=>d.ToString()).ToArray());
  if(signature!=displaySignature){displayBuilding=true;displays.ItemsSource=list;displays.SelectedItem=list.FirstOrDefault(d=>d.id==result.display);displayBuilding=false;displaySignature=signature;}
  foreach(ChatMessage message in result.messages??new ChatMessage[0])if(message.id>lastMessage){lastMessage=message.id;AppendChat(L.T("Remote computer: ","Remote computer: ")+message.text);chat.ToolTip=L.T("Chat · new message","Chat · new message");chat.Foreground=Ui.Brush("#8FD45E");}
 // The first active reply records the local clipboard as baseline.
 if(clipboardFingerprint==null)clipboardFingerprint=ClipboardState();
 // After applying remote text the fingerprint is refreshed so ClipboardTick does not send it back;
 // if the clipboard is busy, the text waits in pendingClipboard for the chat window's receive
 // button.
 if(result.clipboard!=null) {
 try{Clipboard.SetText(result.clipboard);clipboardFingerprint=ClipboardState();pendingClipboard=null;}catch{pendingClipboard=result.clipboard;}
 }
 if(result.clipboardFiles!=null && result.clipboardFiles.Length>0 && !clipboardBusy) ReceiveClipboardFiles(result.clipboardFiles);
 }
  /// <summary>
  /// Files give "f:" plus up to 32 paths, text gives its hash and length; on error the previous
  /// fingerprint is returned so a busy clipboard does not look like a change.
  /// </summary>
  string ClipboardState(){
  try{
   if(Clipboard.ContainsFileDropList()) return "f:"+string.Join("|",Clipboard.GetFileDropList().Cast<string>().Take(32).ToArray());
   if(Clipboard.ContainsText()) return "t:"+Clipboard.GetText().GetHashCode()+":"+Clipboard.GetText().Length;
   return "empty";
  }catch{return clipboardFingerprint;}
  }
  /// <summary>
  /// Runs only with clipboard-sync-v1 and nothing else in progress. The first check only records a
  /// baseline; after a change, existing dropped files are sent through a helper window bound to the
  /// current session and epoch, or text up to 16,000 characters is queued. Errors are swallowed and
  /// clipboardBusy is cleared in finally.
  /// </summary>
  async void ClipboardTick(){
  if(clipboardBusy || !CanInput() || !capabilities.Contains("clipboard-sync-v1")) return;
  FileTransferWindow helper=null;
  try {
  string fingerprint=ClipboardState();
  if(clipboardFingerprint==null) {clipboardFingerprint=fingerprint;return;}
  if(fingerprint==clipboardFingerprint) return;
  clipboardFingerprint=fingerprint;
  if(Clipboard.ContainsFileDropList() && capabilities.Contains("file-transfer-v1")){
   string[] paths=Clipboard.GetFileDropList().Cast<string>().Where(File.Exists).Take(32).ToArray();
   if(paths.Length==0) return;
   clipboardBusy=true;string sid=sessionId;int epoch=recoveryEpoch;
   helper=new FileTransferWindow(client,()=>sessionId==sid&&recoveryEpoch==epoch?sid:null,computer.name,capabilities.Contains("file-hash-v1"));
   await helper.SendClipboardFiles(paths);return;
  }
  if(Clipboard.ContainsText()){string text=Clipboard.GetText();if(text.Length<=16000) Queue(new Dictionary<string,object>{{"type","clipboard-set"},{"text",text}});}
  }catch{
  }finally {
  if(helper!=null) helper.Close();
  clipboardBusy=false;
  }
  }
  /// <summary>
  /// Downloads files into local paths and puts them on the clipboard only if the same session and
  /// epoch are still active; the fingerprint update keeps ClipboardTick from sending them back.
  /// </summary>
  async Task ReceiveClipboardFiles(string[] paths){
  clipboardBusy=true;FileTransferWindow helper=null;
  try {
  string sid=sessionId;int epoch=recoveryEpoch;
  helper=new FileTransferWindow(client,()=>active&&!ended&&sessionId==sid&&recoveryEpoch==epoch?sid:null,computer.name,capabilities.Contains("file-hash-v1"));
  string[] files=await helper.ReceiveClipboardFiles(paths);
  if(!active||ended||sessionId!=sid||recoveryEpoch!=epoch)return;
  var list=new System.Collections.Specialized.StringCollection();list.AddRange(files);Clipboard.SetFileDropList(list);clipboardFingerprint=ClipboardState();
  } catch {
  } finally {
  if(helper!=null) helper.Close();
  clipboardBusy=false;
  }
  }
  /// <summary>
  /// Keeps the last 100 lines; adding the 101st drops the oldest, and an open history box is
  /// refilled and scrolled to the end.
  /// </summary>
  void AppendChat(string text){chatLines.Add(text);if(chatLines.Count>100)chatLines.RemoveAt(0);if(chatHistory!=null){chatHistory.Text=string.Join(Environment.NewLine,chatLines.ToArray());chatHistory.ScrollToEnd();}}
  /// <summary>
  /// Clears the new-message highlight and reuses an open chat window. Its receive button copies
  /// pendingClipboard, clearing the clipboard when that text is empty.
  /// </summary>
  void ShowChat(){chat.ToolTip=L.T("Open chat history","Open chat history");chat.Foreground=new SolidColorBrush(Color.FromRgb(198,217,235));if(chatWindow!=null){chatWindow.Activate();return;}Window w=new Window{Owner=this,Title=L.T("Chat · ","Chat · ")+computer.name,Width=440,Height=480,MinWidth=340,MinHeight=300,Background=Brushes.White,WindowStartupLocation=WindowStartupLocation.CenterOwner};Ui.Apply(w);chatWindow=w;DockPanel p=new DockPanel{Margin=new Thickness(16)};w.Content=p;StackPanel tools=new StackPanel();DockPanel.SetDock(tools,Dock.Bottom);p.Children.Add(tools);TextBox s=new TextBox{MaxLength=2000,Margin=new Thickness(0,10,0,6),FlowDirection=L.Flow};tools.Children.Add(s);Button send=Ui.Button("Send");tools.Children.Add(send);Button accept=Ui.Button("Receive sent text");tools.Children.Add(accept);accept.Click+=(x,y)=>{if(pendingClipboard==null){MessageBox.Show(w,L.T("No new text was received.","No new text was received."));return;}try{if(pendingClipboard.Length==0)Clipboard.Clear();else Clipboard.SetText(pendingClipboard);pendingClipboard=null;AppendChat(L.T("Text copied to the local clipboard.","Text copied to the local clipboard."));}catch{MessageBox.Show(w,L.T("The clipboard is busy. Try again.","The clipboard is busy. Try again."));}};chatHistory=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,AcceptsReturn=true,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Text=string.Join(Environment.NewLine,chatLines.ToArray())};p.Children.Add(chatHistory);send.Click+=(x,y)=>{string text=s.Text.Trim();if(!active||ended){MessageBox.Show(w,L.T("Connection is not active.","The connection is not active."));return;}if(text.Length==0)return;Queue(new Dictionary<string,object>{{"type","chat"},{"text",text}});AppendChat(L.T("Me: ","Me: ")+text);s.Clear();};w.Closed+=(x,y)=>{chatWindow=null;chatHistory=null;};L.Apply(w);w.Show();}
  void SendInlineChat(){
  if(inlineChat==null || !inlineChat.IsEnabled)return;
  // Placeholder text and blank input are not sent.
  string text=inlineChat.Text.Trim();if(text.Length==0 || text==ChatPlaceholder) return;
  Queue(new Dictionary<string,object>{{"type","chat"},{"text",text}});AppendChat(L.T("Me: ","Me: ")+text);inlineChat.Clear();
  }
  /// <summary>
  /// The field is cleared before disposal, so the next video packet in Poll creates a new decoder.
  /// </summary>
  void CloseVideo(){WindowsVideoDecoder decoder=videoDecoder;videoDecoder=null;if(decoder!=null)decoder.Dispose();}
}
}
