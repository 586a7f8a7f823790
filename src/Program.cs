/*
 * Runs a borderless Windows Forms setup wizard: Main allows only 64-bit Windows and a single
 * running copy, then shows SetupForm. The form's main button first reveals the activation card,
 * then checks the email and code, stops if Engine.AdobeIsOpen reports true, and runs
 * Engine.Install on a worker thread. Progress arrives as immutable InstallState snapshots that
 * Render copies into the labels and the Meter. The operation field is non-null only while an
 * install runs, and it decides what cancelling and closing do. When animation is on, a 33 ms timer
 * drives the background wave and the card's slide-in.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace HushSetup {
    static class Program {
        [STAThread] static int Main(string[] args){
            // Sets TLS 1.2 as the protocol for HTTPS connections made later in this process.
            System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if(!Environment.Is64BitOperatingSystem){MessageBox.Show("Для HUSH нужна 64-разрядная Windows.","HUSH",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
            bool created;
            // The Local\ prefix scopes the mutex to the current session; created is false when
            // another copy already owns it, and disposing at the end of using releases it once the
            // form closes.
            using(new Mutex(true,"Local\\HushSetup-0.2.2",out created)){
                if(!created){MessageBox.Show("Установщик HUSH уже открыт.","HUSH");return 1;}
                Application.Run(new SetupForm());
            }
            return 0;
        }
    }
    sealed class InstallState{public readonly string Title,Details;public readonly int Percent;public readonly bool CanCancel;
        public InstallState(string title,string details,int percent,bool canCancel){Title=title;Details=details;Percent=percent;CanCancel=canCancel;}}
    sealed class SetupForm:Form {
        static readonly Color Ink=Color.FromArgb(0xf9,0xf4,0xf4), Muted=Color.FromArgb(0xb8,0xab,0xb0), PanelBg=Color.FromArgb(0x19,0x15,0x18), Accent=Color.FromArgb(0xff,0x7a,0x80);
        const int ActivationTop=228;
        readonly TextBox email,code;readonly Label status,detail,percent,alert,heading,description,step;readonly Panel card;
        readonly Button install,cancel;readonly Meter meter;readonly bool animate;CancellationTokenSource operation;
        /// <summary>
        /// cancelAllowed mirrors the CanCancel flag of the last rendered state, finished becomes
        /// true after a successful install, and activation records that the card has been opened.
        /// </summary>
        readonly Timer motion;readonly Stopwatch waveClock=new Stopwatch(),transition=new Stopwatch();bool cancelAllowed,finished,activation;Bitmap artwork;
        public SetupForm(){
            // Animation is on only when menu animation is enabled and high contrast is off; the
            // wave timer, card slide, Meter and buttons all take this flag.
            animate=SystemInformation.IsMenuAnimationEnabled && !SystemInformation.HighContrast;
            Text="Установка — HUSH®"; ClientSize=new Size(1000,565); StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.None; MaximizeBox=false;
            AutoScaleMode=AutoScaleMode.None; DoubleBuffered=true;
            Font=new Font("Segoe UI",10); BackColor=Color.FromArgb(10,10,10);ForeColor=Ink;
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            AddLabel(this,"Установка HUSH®",49,7,440,25,11,Ink,false);
            AddChrome("—","Свернуть",905,()=>WindowState=FormWindowState.Minimized);AddChrome("×","Закрыть",955,Close);
            step=AddLabel(this,"УСТАНОВКА",45,141,285,24,10,Accent,true);
            heading=AddLabel(this,"Добро пожаловать\nв мастер установки\nHUSH®",41,166,525,178,32,Ink,true);
            description=AddLabel(this,"Плагин и библиотека из 9 648 звуков\nдля After Effects и Premiere Pro.",46,355,470,66,13,Muted,false);
            Label tagline=AddLabel(this,"Дай движению голос.",46,504,330,30,14,Ink,false);
            tagline.Font=new Font("Segoe UI",14,FontStyle.Italic);
            card=new Panel{Left=46,Top=ActivationTop,Width=448,Height=173,BackColor=PanelBg,Visible=false};
            card.Paint+=(sender,args)=>{using(Pen p=new Pen(Color.FromArgb(65,50,57)))args.Graphics.DrawRectangle(p,0,0,card.Width-1,card.Height-1);};
            Controls.Add(card);
            AddLabel(card,"Почта из заказа",17,11,390,22,10,Ink,true);
            email=AddInput(card,17,36,false); email.AccessibleName="Почта из заказа"; email.MaxLength=254;
            AddLabel(card,"Код активации",17,75,390,22,10,Ink,true);
            code=AddInput(card,17,100,true);code.AccessibleName="Код активации";code.MaxLength=44;
            var show=new CheckBox{Left=17,Top=138,Width=210,Height=23,Text="Показать код",ForeColor=Muted};
            show.CheckedChanged+=(sender,args)=>code.UseSystemPasswordChar=!show.Checked; card.Controls.Add(show);
            status=AddLabel(this,"",46,408,385,24,11,Ink,true);status.Visible=false;
            percent=AddLabel(this,"",431,410,63,22,10,Accent,true);percent.TextAlign=ContentAlignment.MiddleRight;percent.Visible=false;
            meter=new Meter(animate){Left=46,Top=437,Width=448,Height=5,Visible=false};Controls.Add(meter);
            detail=AddLabel(this,"",46,448,448,23,9,Muted,false);detail.Visible=false;
            alert=AddLabel(this,"",46,411,476,54,10,Accent,false);alert.Visible=false;
            install=AddButton("Установить",729,492,227,true);cancel=AddButton("Отмена",563,492,157,false);
            install.Click+=StartInstall;cancel.Click+=(sender,args)=>{if(operation==null)Close();else RequestCancel();};
            AcceptButton=install;CancelButton=cancel;
            // While an install runs, closing the window (including Alt+F4 and the title-bar close
            // button) is refused and turned into a cancel request; once operation is null the form
            // closes normally.
            FormClosing+=(sender,args)=>{if(operation==null)return;args.Cancel=true;RequestCancel();};
            motion=new Timer{Interval=33};motion.Tick+=AnimateFrame;
            Shown+=(sender,args)=>{install.Focus();if(animate){waveClock.Start();motion.Start();}};
            // Pauses the animation timer while minimized and resumes it on restore, so no frames
            // are drawn for a hidden window.
            Resize+=(sender,args)=>{if(animate&&Visible)motion.Enabled=WindowState!=FormWindowState.Minimized;};
        }
        void OpenActivation(){
            activation=true;step.Text="ПОДТВЕРЖДЕНИЕ ПОКУПКИ";heading.Text="Активация HUSH";heading.Height=58;description.Visible=false;
            // Starting 8 px below its final position lets AnimateFrame slide the card up into
            // place.
            if(animate){card.Top=236;transition.Restart();}
            card.Visible=true;
            email.Focus();
        }
        void AnimateFrame(object sender,EventArgs args){
            if(transition.IsRunning){
                // Ease-out cubic over 230 ms: at 0 ms the offset is 8 px (Top 236), at 115 ms
                // linear is 0.5 and the offset 8×0.125 = 1 px (Top 229), and at 230 ms or later it
                // is 0, so the card rests at 228 and the stopwatch stops.
                double linear=Math.Max(0,1-transition.Elapsed.TotalMilliseconds/230);
                card.Top=ActivationTop+(int)Math.Round(8*linear*linear*linear);
                if(linear==0)transition.Stop();
            }
            // Only the wave area is invalidated each tick, so OnPaintBackground redraws the wave
            // without repainting the whole window.
            Invalidate(Art.WaveBounds);
        }
        void AddChrome(string value,string label,int x,Action action){
            Button b=new Button{Text=value,AccessibleName=label,Left=x,Top=1,Width=44,Height=35,ForeColor=Ink,BackColor=Color.FromArgb(21,18,20),FlatStyle=FlatStyle.Flat,TabStop=false};
            b.Font=new Font("Segoe UI",15);b.FlatAppearance.BorderSize=0;
            b.FlatAppearance.MouseOverBackColor=value=="×"?Color.FromArgb(109,31,38):Color.FromArgb(42,34,39);
            b.Click+=(sender,args)=>action();Controls.Add(b);
        }
        protected override void WndProc(ref Message m){
            base.WndProc(ref m);
            // For the hit-test message, a result of 1 (client area) in the top 36 px left of the
            // chrome buttons becomes 2 (caption), so the borderless window can be dragged there;
            // the short casts sign-extend coordinates that are negative on multi-monitor setups.
            if(m.Msg==0x84 && m.Result==(IntPtr)1){long p=m.LParam.ToInt64();Point client=PointToClient(new Point((short)(p&0xffff),(short)((p>>16)&0xffff)));if(client.Y<36 && client.X<905)m.Result=(IntPtr)2;}
        }
        protected override void OnPaintBackground(PaintEventArgs e){
            // The static artwork is built once on first paint and reused; only the wave is drawn
            // fresh, with its phase taken from elapsed seconds times 1.6.
            if(artwork==null)artwork=Art.Create();
            e.Graphics.DrawImageUnscaled(artwork,0,0);
            if(e.ClipRectangle.IntersectsWith(Art.WaveBounds))Art.DrawWave(e.Graphics,waveClock.Elapsed.TotalSeconds*1.6);
        }
        protected override void Dispose(bool disposing){if(disposing){if(motion!=null)motion.Dispose();if(artwork!=null)artwork.Dispose();}base.Dispose(disposing);}
        static Label AddLabel(Control owner,string value,int x,int y,int width,int height,float size,Color color,bool bold){
            // UseMnemonic is off so an ampersand in text is shown as typed rather than read as a
            // shortcut marker.
            Label l=new Label{Text=value,Left=x,Top=y,Width=width,Height=height,ForeColor=color,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),UseMnemonic=false,BackColor=Color.Transparent};
            owner.Controls.Add(l);return l;}
        static TextBox AddInput(Control owner,int x,int y,bool secret){TextBox t=new TextBox{Left=x,Top=y,Width=414,Font=new Font("Segoe UI",12),ForeColor=Ink,BackColor=Color.FromArgb(36,30,34),BorderStyle=BorderStyle.FixedSingle,UseSystemPasswordChar=secret};owner.Controls.Add(t);return t;}
        Button AddButton(string value,int x,int y,int width,bool primary){
            var b=new ActionButton(primary,animate){Text=value,Left=x,Top=y,Width=width,Height=54,BackColor=Art.Footer,ForeColor=primary?Color.FromArgb(37,22,27):Ink,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};
            b.FlatAppearance.BorderSize=0;b.Font=new Font("Segoe UI",13,primary?FontStyle.Bold:FontStyle.Regular);Controls.Add(b);return b;
        }
        void Render(InstallState state){
            status.Visible=detail.Visible=percent.Visible=true;
            // A negative Percent means progress is unknown: the percent text is left blank and the
            // Meter shows its moving band.
            status.Text=state.Title;detail.Text=state.Details;percent.Text=state.Percent<0?"":state.Percent+"%";meter.Visible=true;meter.Value=state.Percent;cancelAllowed=state.CanCancel;cancel.Enabled=state.CanCancel;
        }
        /// <summary>
        /// Ignored when the current state does not allow cancelling; otherwise the button is
        /// disabled so the token is cancelled only once, and Install is expected to end with
        /// OperationCanceledException.
        /// </summary>
        void RequestCancel(){if(!cancelAllowed)return;cancel.Enabled=false;status.Text="Отменяем…";operation.Cancel();}
        void ShowError(string message){status.Visible=detail.Visible=percent.Visible=meter.Visible=false;alert.Text=message;alert.Visible=true;}
        /// <summary>
        /// The same button moves through three stages: the first click opens the activation card,
        /// later clicks check input and install, and after a successful install it closes the form.
        /// </summary>
        async void StartInstall(object sender,EventArgs args){
            if(operation!=null)return; if(finished){Close();return;}
            if(!activation){OpenActivation();return;}
            string buyerValue=email.Text.Trim(), licenseValue=code.Text.Trim().ToUpperInvariant();
            // The code must be HUSH followed by eight groups of a dash and four uppercase hex
            // digits, 4 + 8×5 = 44 characters, the same as the field's MaxLength; input is
            // upper-cased first, so lowercase hex is accepted.
            if(!Regex.IsMatch(buyerValue,@"^[^\s@]+@[^\s@]+\.[^\s@]+$") || !Regex.IsMatch(licenseValue,@"^HUSH(-[0-9A-F]{4}){8}$")){ShowError("Проверьте почту и код из письма о покупке.");return;}
            if(Engine.AdobeIsOpen()){ShowError("Сохраните работу и закройте After Effects и Premiere Pro перед установкой.");return;}
            // Creating the token source before the first await marks the install as running, so a
            // repeat click returns at the top of the method and closing is turned into a cancel
            // request.
            operation=new CancellationTokenSource();alert.Visible=false;email.Enabled=code.Enabled=install.Enabled=false;cancel.Text="Отменить";
            Render(new InstallState("Проверяем покупку","Подключаемся к store.example…",-1,true));
            // Progress is built on the UI thread, so its callback runs there; updates that arrive
            // after cancellation or after the operation ends are dropped so they cannot overwrite
            // the final state.
            CancellationToken token=operation.Token;IProgress<InstallState> progress=new Progress<InstallState>(state=>{if(operation!=null&&!token.IsCancellationRequested)Render(state);});
            // Success clears the code and fixes the form in its finished state; cancellation
            // resets the bar to 0; any other exception shows its message in the alert. In every
            // case, the finally block disposes and nulls the token source and turns the cancel
            // button into a plain close button.
            try{await Task.Run(()=>Engine.Install(buyerValue,licenseValue,progress,token));
                code.Clear();Render(new InstallState("HUSH установлен","В Adobe откройте: Окно → Расширения → HUSH.",100,false));finished=true;install.Text="Готово";cancel.Visible=false;}
            catch(OperationCanceledException){Render(new InstallState("Установка отменена","Запустить установку можно снова.",0,false));install.Text="Повторить";}
            catch(Exception error){meter.Value=0;ShowError(error.Message);install.Text="Повторить";}
            finally{operation.Dispose();operation=null;install.Enabled=cancel.Enabled=true;email.Enabled=code.Enabled=!finished;cancel.Text="Закрыть";}
    }}
    sealed class Meter:Control {
        int value;readonly bool animate;readonly Timer timer;
        public Meter(bool animate){this.animate=animate;DoubleBuffered=true;timer=new Timer{Interval=40};timer.Tick+=(sender,args)=>Invalidate();}
        /// <summary>
        /// A negative value starts the 40 ms repaint timer only when animating; any value of zero
        /// or above stops it.
        /// </summary>
        public int Value{set{this.value=value;timer.Enabled=animate && value<0;Invalidate();}}
        protected override void Dispose(bool disposing){if(disposing)timer.Dispose();base.Dispose(disposing);}
        /// <summary>
        /// For a negative value with animation on, a 100 px band moves from x = −100 to Width − 1
        /// and wraps; with Width 448 it cycles through 548 positions. Otherwise the fill runs from
        /// the left edge: 50 gives 448×50/100 = 224 px, values above 100 are capped, and 0 leaves
        /// only the track.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Color.FromArgb(48,43,43));int offset=value<0&&animate?(Environment.TickCount&int.MaxValue)/6%(Width+100)-100:0;int fill=value<0?100:(Width*Math.Min(100,value)/100);
            if(fill<=0)return;using(var brush=new LinearGradientBrush(new Rectangle(offset,0,fill,Height),Color.FromArgb(0xeb,0x3a,0x45),Color.FromArgb(0xff,0x95,0x96),LinearGradientMode.Horizontal))e.Graphics.FillRectangle(brush,offset,0,fill,Height);}
    }
}
