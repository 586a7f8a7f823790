/*
 * Drives SetupForm on the test thread. The constructor installs a
 * WindowsFormsSynchronizationContext, shows the form, and pumps messages until it is visible.
 * Application.Run is never called, so work the form posts back only runs inside Pump, which calls
 * Application.DoEvents until a condition holds or time runs out. Private controls and state are
 * read by field name through reflection. Running means the operation field is set. Dispose cancels
 * any running operation and waits for it to end before disposing the form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HushSetup;
using Xunit;

// One display and one message loop: the wizard tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HushSetup.Tests {
  // Drives a shown SetupForm as a person would, on this thread with its own message loop; the
  // install tests reach the stand-in store that the README's test command starts.
  public sealed class WizardTests : IDisposable {
    /// <summary>
    /// The code is "hush-" followed by eight dash-joined groups of four hex digits, 44 characters
    /// in all, so Substring(0, 43) + "G" swaps only the last digit for a non-hex one.
    /// </summary>
    const string Email = "buyer@example.com", Code = "hush-0123-4567-89ab-cdef-0123-4567-89AB-CDEF";
    readonly SetupForm form;

    public WizardTests() {
      SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
      form = new SetupForm();
      form.Show();
      Pump(() => form.Visible);
    }

    public void Dispose() {
      // Waiting until Running is false keeps an operation that has not finished from touching a
      // form that is already disposed.
      if (!form.IsDisposed) { Field<CancellationTokenSource>("operation")?.Cancel(); Pump(() => !Running); form.Dispose(); }
    }

    static T Field<T>(SetupForm owner, string name) { return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner); }
    T Field<T>(string name) { return Field<T>(form, name); }
    Button Install => Field<Button>("install");
    Button Cancel => Field<Button>("cancel");
    string Status => Field<Label>("status").Text;
    string Alert => Field<Label>("alert").Text;
    bool Running => Field<object>("operation") != null;

    static void Pump(Func<bool> done, int seconds = 20) {
      var clock = Stopwatch.StartNew();
      // A failed final check reports "timed out", so a condition that never comes true fails the
      // test instead of hanging it.
      while (!done() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(5); }
      Assert.True(done(), "timed out");
    }

    void OpenCardAndType(string email, string code) {
      // The first click only opens the activation card, so the fields exist to be filled
      // afterwards.
      Install.PerformClick();
      Field<TextBox>("email").Text = email;
      Field<TextBox>("code").Text = code;
    }

    [Fact]
    public void StartShowsAndPaintsTheArtworkAndWave() {
      form.Refresh();
      // Refresh forces a paint; the test then waits until the artwork field is filled.
      Pump(() => Field<object>("artwork") != null);
      Assert.Equal("Установить", Install.Text);
      Assert.Equal("Отмена", Cancel.Text);
    }

    [Fact]
    public void FirstInstallClickShowsTheActivationCard() {
      Install.PerformClick();
      Assert.True(Field<Panel>("card").Visible);
      Assert.Equal("Активация HUSH", Field<Label>("heading").Text);
      Assert.False(Field<Label>("description").Visible);
    }

    [Fact]
    public void ShowCodeUnmasksAndMasksTheCode() {
      Install.PerformClick();
      var code = Field<TextBox>("code");
      var show = Field<Panel>("card").Controls.OfType<CheckBox>().Single();
      Assert.True(code.UseSystemPasswordChar);
      show.Checked = true;
      Assert.False(code.UseSystemPasswordChar);
      show.Checked = false;
      Assert.True(code.UseSystemPasswordChar);
    }

    [Fact]
    public void MalformedEmailOrCodeIsRefusedAndStartsNothing() {
      // An address with no dot after the @ is refused, and so is a code ending in G. The alert is
      // cleared in between so the second check proves a fresh refusal, and neither case starts an
      // operation.
      OpenCardAndType("buyer@example", Code);
      Install.PerformClick();
      Assert.Equal("Проверьте почту и код из письма о покупке.", Alert);
      Field<TextBox>("email").Text = Email;
      Field<TextBox>("code").Text = Code.Substring(0, 43) + "G";
      Field<Label>("alert").Text = "";
      Install.PerformClick();
      Assert.Equal("Проверьте почту и код из письма о покупке.", Alert);
      Assert.False(Running);
    }

    [Fact]
    public void OpenEditorStopsTheInstall() {
      // A copy of sleep named AfterFX, running for 30 seconds, gives the form a live process by
      // that name. It is killed in finally even when an assert fails.
      var copy = Path.Combine(Path.GetTempPath(), "hush-editor-" + Guid.NewGuid().ToString("N"), "AfterFX");
      Directory.CreateDirectory(Path.GetDirectoryName(copy));
      File.Copy("/bin/sleep", copy);
      Process.Start("chmod", "+x \"" + copy + "\"").WaitForExit();
      using (var editor = Process.Start(copy, "30")) {
        try {
          OpenCardAndType(Email, Code);
          Install.PerformClick();
          Assert.Equal("Сохраните работу и закройте After Effects и Premiere Pro перед установкой.", Alert);
          Assert.False(Running);
        } finally { editor.Kill(); }
      }
    }

    [Fact]
    public void InstallAsksTheStoreAndShowsItsRefusal() {
      // Lowercase hex is accepted: the code is upper-cased before it is checked and sent.
      OpenCardAndType(Email, Code.ToLowerInvariant());
      Install.PerformClick();
      Assert.Equal("Проверяем покупку", Status);
      // The store's answer may take up to 60 seconds. After the refusal the install button becomes
      // a retry button.
      Pump(() => !Running, 60);
      Assert.Equal("Покупку не удалось подтвердить. Проверьте почту и код из письма.", Alert);
      Assert.Equal("Повторить", Install.Text);
    }

    [Fact]
    public void CancelAndClosingDuringAnInstallEndIt() {
      OpenCardAndType(Email, Code);
      Install.PerformClick();
      Assert.Equal("Отменить", Cancel.Text);
      Cancel.PerformClick();
      Pump(() => !Running);
      Assert.Equal("Установка отменена", Status);
      Assert.Equal("Повторить", Install.Text);

      Install.PerformClick();
      Assert.True(Running);
      // Closing while an install runs cancels it instead of disposing the form, which stays shown.
      form.Close();
      Assert.False(form.IsDisposed);
      Pump(() => !Running);
      Assert.Equal("Установка отменена", Status);
      Assert.True(form.Visible);
    }

    [Fact]
    public void WindowMinimizesAndCloses() {
      // The title-bar buttons are found by their text, so each button on the form must have a
      // different text or ToDictionary throws.
      var chrome = form.Controls.OfType<Button>().ToDictionary(b => b.Text);
      chrome["—"].PerformClick();
      Pump(() => form.WindowState == FormWindowState.Minimized);
      chrome["×"].PerformClick();
      Pump(() => form.IsDisposed);

      using (var idle = new SetupForm()) {
        idle.Show();
        Pump(() => idle.Visible);
        // With no install running, Cancel closes the window.
        Field<Button>(idle, "cancel").PerformClick();
        Pump(() => idle.IsDisposed);
      }
    }
  }
}
