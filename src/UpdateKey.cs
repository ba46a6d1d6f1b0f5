/*
 * Holds an RSA public key in .NET's XML key format and defines a topmost toast that lists
 * running-software warnings with countdowns. The toast reports to RunningControl.AcknowledgeShown
 * only once it is on screen and only when its list of warning ids changes.
 */
using System; using System.IO; using System.Security.Cryptography; using System.Xml; using System.Runtime.InteropServices; using System.ServiceProcess; using System.Diagnostics; using System.Windows.Forms; using System.Drawing; using System.Web.Script.Serialization; using System.Collections.Generic; using System.Threading; using Microsoft.Win32; using System.Linq; using System.Text.RegularExpressions;

namespace CALVADOR {
public static class UpdateKey {
 public const string PublicXml = "<RSAKeyValue><Modulus>0FFxIhvOf5Be95S/niHU3dxey0v+8YLbDpZItDkzAdVEcKPUtUuVSzyhYCzcAI5Gcl0arPz9qqV+IzVexUI8svSNveJMnO91Gmd9U+VEedF40KyERHzrp6xCTtTO3hWPs8X+8jdR+hrpw9RAjlyfjX189cDGca9k/JRTmVL9xQxYI8rxmnfopZduQWn2i6JyN5ml39B9GhCY5XFGANjeEZQLqvl/dWqWDAYRyIp9U187J2zQizKh9k1QacC2+q5VjO3EBd+kM6AfTKb4udcJZxSknoYVnPv+AuHbAOMxOwjKk+kxLXCFfwRxaRd9Nh/pzj0rC4b37KNnypw1yseIPQohTP9XYk2RgJx/S26xFU0s8y2nfePm7eJ64QG9If1If5ZnZU929wRpMUlQL1QpS2Wb7nmF6HEegxR1W7v0qMBzPl9nYJrg1KIVuTnKlUdURcRLL4RYfqtDmPJBCU4gvUazY59ampRzUkIb0wUJaS9zyfOYagZRlkPSC6f2XPnB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
 /// <summary>
 /// Fixed toast window placed 16 pixels from the bottom-right corner of the primary screen's
 /// working area.
 /// </summary>
 public sealed class RunningWarningToast:Form{Label notice; string[]displayed=new string[0];bool presented; public RunningWarningToast(){Text="CALVADOR S/W 차단 종료 안내";Width=510;Height=255;FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedToolWindow;ShowInTaskbar=false;TopMost=true;ControlBox=false;BackColor=Color.FromArgb(255,248,232);Font=new Font("맑은 고딕",11);StartPosition=FormStartPosition.Manual;
 var area=Screen.PrimaryScreen.WorkingArea;Location=new Point(area.Right-Width-16,area.Bottom-Height-16);
 // Acknowledgement in UpdateWarnings waits for this flag, so calls made before the form first
 // appears report nothing.
 notice=new Label{Dock=DockStyle.Fill,Padding=new Padding(18),AutoSize=false};Controls.Add(notice);Shown+=(s,e)=>{presented=true;};}
 /// <summary>
 /// Lets the toast appear without taking focus from the user's current window.
 /// </summary>
 protected override bool ShowWithoutActivation{get{return true;}}
 public void UpdateWarnings(RunningWarning[] warnings){
 // Seconds are rounded up, so 12.3 reads as 13. With six warnings, four lines show plus a line
 // counting 2 more.
 notice.Text="비허용 소프트웨어가 실행 중입니다.\n작업을 저장해주세요. 안내 후 30초가 지나면 종료됩니다.\n\n"+string.Join("\n",warnings.Take(4).Select(w=>Path.GetFileName(w.file)+" · "+Math.Ceiling(w.seconds)+"초 후 종료"))+(warnings.Length>4?("\n외 "+(warnings.Length-4)+"개"):"");
 var ids=warnings.Select(w=>w.id).ToArray();
 // The ids must match in both content and order. An empty list matches the initial empty array, so
 // it is never acknowledged.
 if(presented&&!ids.SequenceEqual(displayed)){RunningControl.AcknowledgeShown(warnings);displayed=ids;}
 }
}
}
