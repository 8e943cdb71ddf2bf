/*
 * Renders a class notice as a borderless topmost window on one screen, and starts the receiver
 * application or its persistence self-test. Overlay picks its size and placement from the notice's
 * mode: a corner or centred banner, a full-width ticker strip, or the whole screen. A 25 ms timer
 * moves the ticker offset and repaints. OnPaint draws the theme, then either the scrolling line or
 * a fitted image or text with accent-coloured highlight phrases. Closing is left to the confirm
 * callback, run by the button or by Escape or Enter.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
namespace ClassSpeaker {
public sealed class Overlay : Form{
 /// <summary>
 /// scroll is the ticker text's left x in client pixels. Warning is set from outside and drawn only
 /// in non-ticker modes.
 /// </summary>
 readonly Notice n; readonly Image image; readonly Action confirm; readonly System.Windows.Forms.Timer tick=new System.Windows.Forms.Timer(); float scroll; public string Warning="";
 /// <summary>
 /// Banner and ticker appear without taking focus from the user's current window; only fullscreen
 /// activates and receives keys at once.
 /// </summary>
 protected override bool ShowWithoutActivation{get{return n!=null && n.mode!="fullscreen";}}
 public Overlay(Notice notice,Screen screen,Image picture,Action confirmed){n=notice;image=picture;confirm=confirmed;Text="班级小喇叭 · 通知";AccessibleName=notice.text;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;StartPosition=FormStartPosition.Manual;DoubleBuffered=true;KeyPreview=true;Font=new Font("Microsoft YaHei UI",16);var bounds=screen.Bounds;
 // On a 1920x1080 screen at the origin the banner is 560x260 at (1335,20); "left" gives x=25,
 // "bottom" gives y=800, and "center" gives (680,410).
 if(n.mode=="banner"){int w=Math.Min(560,bounds.Width-40),h=Math.Min(260,bounds.Height-40),x=bounds.Right-w-25,y=bounds.Top+20;if(n.windowPosition.Contains("left"))x=bounds.Left+25;if(n.windowPosition.Contains("bottom"))y=bounds.Bottom-h-20;if(n.windowPosition=="center"){x=bounds.Left+(bounds.Width-w)/2;y=bounds.Top+(bounds.Height-h)/2;}Bounds=new Rectangle(x,y,w,h);}
 else if(n.mode=="ticker")Bounds=new Rectangle(bounds.Left,n.tickerPosition=="top"?bounds.Top:bounds.Bottom-90,bounds.Width,90);else Bounds=bounds;
 var btn=new Button{Text=n.mode=="ticker"?"✓":"已收到，关闭通知",FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Color.FromArgb(34,81,130),Size=new Size(n.mode=="ticker"?42:185,38),TabIndex=0,AccessibleName="已收到，关闭通知"};
 // The ticker's ✓ button sits at the right edge and the wide button sits centred 56 px above the
 // bottom. Scrolling starts with the text just off the right edge.
 btn.Location=n.mode=="ticker"?new Point(Width-52,26):new Point((Width-btn.Width)/2,Height-56);btn.Click+=delegate{confirm();};Controls.Add(btn);KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Escape||e.KeyCode==Keys.Return){confirm();e.Handled=true;}};scroll=Width;
 // The step uses elapsed stopwatch time rather than the nominal interval, so timer jitter does not
 // change speed: at 80 px/s a 25 ms tick moves 2 px. Once the whole line has left on the left, it
 // restarts at the right edge. The timer and the image are disposed when the form closes, so the
 // caller hands the image over.
 var watch=Stopwatch.StartNew();long previous=0;tick.Interval=25;tick.Tick+=delegate{long now=watch.ElapsedMilliseconds;float dt=(now-previous)/1000f;previous=now;scroll-=dt*(n.tickerSpeed=="slow"?50:n.tickerSpeed=="fast"?120:80);using(Graphics g=CreateGraphics())using(Font f=new Font(Font.FontFamily,25,FontStyle.Bold))if(scroll<-g.MeasureString(n.text??"",f).Width)scroll=Width;Invalidate();};tick.Start();FormClosed+=delegate{tick.Dispose();if(image!=null)image.Dispose();};}
 protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);
  Color bg=Color.FromArgb(246,249,255),ink=Color.FromArgb(21,43,73),accent=Color.FromArgb(38,103,180);
  // Unknown or empty themes keep the light default; "cute" and "journal" change only the
  // background and accent.
  if(n.theme=="dark"){bg=Color.FromArgb(28,32,41);ink=Color.White;accent=Color.Goldenrod;}if(n.theme=="fresh"||n.theme=="felt"){bg=Color.FromArgb(240,247,240);ink=Color.FromArgb(40,74,56);accent=Color.SeaGreen;}if(n.theme=="cute"){bg=Color.FromArgb(255,244,242);accent=Color.IndianRed;}if(n.theme=="journal"){bg=Color.FromArgb(251,246,232);accent=Color.Sienna;}
  var g=e.Graphics;g.Clear(bg);using(var border=new Pen(accent,2))g.DrawRectangle(border,10,10,Width-21,Height-21);using(var ib=new SolidBrush(ink))using(var hb=new SolidBrush(accent))
  {
   // The clip ends 67 px short of the right edge, so text never runs under the ✓ button. Returning
   // here skips the header, the body and the warning.
   if(n.mode=="ticker"){using(var tf=new Font(Font.FontFamily,25,FontStyle.Bold)){var st=g.Save();g.SetClip(new Rectangle(18,10,Width-85,Height-20));g.DrawString((n.text??"").Replace("\n"," "),tf,ib,scroll,24);g.Restore(st);}return;}
   using(var lf=new Font(Font.FontFamily,n.mode=="banner"?12:22,FontStyle.Bold))g.DrawString("班级通知 · 班级小喇叭",lf,hb,25,22);
            // For a 1920x1080 fullscreen the body area is about 1613x605 at (154,216).
            var area=new RectangleF(Width*.08f,Height*.20f,Width*.84f,Height*.56f);
            // The image is scaled uniformly to fit and centred: an 800x600 image in that area gets
            // s=min(2.016,1.008)=1.008.
            if(image!=null){float s=Math.Min(area.Width/image.Width,area.Height/image.Height);g.DrawImage(image,area.X+(area.Width-image.Width*s)/2,area.Y+(area.Height-image.Height*s)/2,image.Width*s,image.Height*s);}
            else{
                // Fullscreen starts at Width/14 capped at 88, so 1920 px wide gives 88.
                float size=n.mode=="banner"?28:Math.Min(88,Width/14f);var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center};
                // Shrinks one point at a time until the wrapped text fits the area height; if
                // nothing fits, size stops at 5.
                while(size>5){using(var probe=new Font(Font.FontFamily,size,FontStyle.Bold))if(g.MeasureString(n.text??"",probe,(int)area.Width,format).Height<=area.Height)break;size--;}
                using(var f=new Font(Font.FontFamily,size,FontStyle.Bold)){
                    g.DrawString(n.text??"",f,ib,area,format);
                    string r=n.text??"";int count=0;
                    // Full-width commas count as separators, blank entries are skipped, and at
                    // most three phrases are used. Each non-overlapping ordinal match is measured
                    // with the same font, area and format. The whole text is then redrawn in the
                    // accent colour, clipped to that region, so only the phrase changes colour.
                    foreach(string raw in (n.highlights??"").Replace('，',',').Split(',')){string phrase=raw.Trim();if(phrase.Length==0)continue;if(count++>=3)break;int i=0;while((i=r.IndexOf(phrase,i,StringComparison.Ordinal))>=0){format.SetMeasurableCharacterRanges(new[]{new CharacterRange(i,phrase.Length)});var regions=g.MeasureCharacterRanges(r,f,area,format);foreach(var region in regions){var st=g.Save();g.SetClip(region,CombineMode.Replace);g.DrawString(r,f,hb,area,format);g.Restore(st);region.Dispose();}i+=phrase.Length;}}
                    
                }
            }
            // Sits at Height-82, just above the button's top at Height-56.
            if(Warning.Length>0)using(var wf=new Font(Font.FontFamily,10))g.DrawString(Warning,wf,hb,20,Height-82);
  }
 }
}

static class Program{
 [STAThread] static int Main(string[] args){
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  var dataDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClassSpeakerReceiver");
  // A relative path becomes absolute, and if the flag repeats the last one wins.
  for(int i=0;i+1<args.Length;i++)if(args[i]=="--data-dir")dataDir=Path.GetFullPath(args[i+1]);
  // Runs before the mutex, so a self-test can run while a receiver is open.
  if(Array.IndexOf(args,"--self-test")>=0)return SelfTest(dataDir);
  // The mutex is per user name in the session's Local namespace. A second launch shows a message
  // and exits with 0. A startup exception gives 1.
  using(var mutex=new Mutex(true,@"Local\ClassSpeakerReceiver-"+Environment.UserName,out bool created)){if(!created){System.Windows.Forms.MessageBox.Show("接收端已在运行，请双击任务栏托盘图标打开。","班级小喇叭");return 0;}try{Application.Run(new ReceiverForm(dataDir));return 0;}catch(Exception ex){System.Windows.Forms.MessageBox.Show("接收端启动失败："+ex.Message,"班级小喇叭");return 1;}}
 }
 static int SelfTest(string dataDir){
  // Round-trips a settings object through a fresh directory and checks each field. It also checks
  // that empty JSON leaves boardVisible and boardDesktop true and that an explicit false is kept.
  // Greeting hours cover every boundary, and RightWide must give the right three quarters, e.g.
  // 100+1920-1440=580. Any exception yields 1; the directory is removed only after every check
  // passes.
  try{var temp=Path.Combine(dataDir,"self-test-"+Guid.NewGuid());var store=new Storage(temp);var saved=new Settings{token="test-token"};saved.boardData=new BoardData{enabled=true,title="看板持久化测试",cheerEnabled=true,cheerText="一起加油",cheerSticker="magic"};saved.boardWidth=720;saved.boardLayoutVersion=2;saved.boardData.surface="solid";saved.boardData.opacity=72;saved.pending.Add(new Receipt{noticeId="test",status="confirmed"});store.Save(saved);var loaded=store.Load();if(loaded.token!=saved.token||loaded.pending.Count!=1||!loaded.boardData.enabled||loaded.boardData.title!=saved.boardData.title||!loaded.boardData.cheerEnabled||loaded.boardData.cheerText!="一起加油"||loaded.boardData.cheerSticker!="magic"||loaded.boardWidth!=720||loaded.boardLayoutVersion!=2||loaded.boardData.surface!="solid"||loaded.boardData.opacity!=72||!loaded.boardDesktop||!Json.Read<Settings>("{}").boardVisible||!Json.Read<Settings>("{}").boardDesktop||Json.Read<Settings>("{\"boardDesktop\":false}").boardDesktop)throw new Exception("Persistence test failed");foreach(var key in new[] { "magic","study","quiet" })if(GlassBoardWindow.CheerImage(key).PixelWidth<1)throw new Exception("Sticker resource failed");foreach(int hour in new[] { 0,4,5,10,11,13,14,17,18,23 }){string expected=hour>=5&&hour<11?"同学们，早上好":hour>=11&&hour<14?"同学们，中午好":hour>=14&&hour<18?"同学们，下午好":"同学们，晚上好";if(GlassBoardWindow.Greeting(hour)!=expected)throw new Exception("Greeting boundary failed");}var wide=GlassBoardWindow.RightWide(new System.Windows.Rect(100,40,1920,1040));if(wide.Left!=580||wide.Top!=40||wide.Width!=1440||wide.Height!=1040)throw new Exception("Wide layout failed");var secondary=GlassBoardWindow.RightWide(new System.Windows.Rect(-1920,0,1920,1080));if(secondary.Left!=-1440||secondary.Right!=0)throw new Exception("Secondary monitor layout failed");Directory.Delete(temp,true);return 0;}catch{return 1;}
 }
}
/// <summary>
/// Field initializers are the defaults for a new instance, e.g. opacity 80 and theme "forest".
/// </summary>
public class BoardData{public bool enabled,cheerEnabled;public long updatedAt;public string title="班级桌面看板",homework="",reminders="",schedule="",slogan="",countdownTitle="",countdownDate="",theme="forest",surface="",cheerText="",cheerSticker="magic";public int opacity=80;}
}
