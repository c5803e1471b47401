/*
 * UI tests of the audio calibration started from the Opzioni menu. Calibrate waits until the tone
 * has ended once while calibration is still shown, and each test then ends the calibration either
 * with the button or by closing the main form.
 */
using System.Windows.Forms;
using Xunit;

public class CalibrationTests
{
    // Starts calibration from the menu and waits until the tone has ended once and plays again.
    private static App Calibrate()
    {
        App app = new App();
        app.Click(app.Menu("Opzioni", "Calibrazione audio"));
        Label info = app.Field<Label>("lblRecInfo");
        app.Until(() => info.Visible && info.Text == "Calibrazione audio......" && app.Field<Button>("btnProg").Text == "Stop Audio");
        // lblLog reads "stopped" once playback has ended, and info still being visible means
        // calibration keeps going after that.
        app.Until(() => app.Field<Label>("lblLog").Text == "stopped" && info.Visible);
        return app;
    }

    [Fact]
    public void ToneRepeatsUntilButtonStopsIt()
    {
        App app = Calibrate();
        Button btn = app.Field<Button>("btnProg");
        app.Do(btn.PerformClick);
        app.Until(() => !app.Field<Label>("lblRecInfo").Visible);
        Assert.True(app.On(() => btn.Enabled));
        Assert.False(app.Field<bool>("bRecInProgress"));
        app.Close();
    }

    [Fact]
    public void ClosingDuringCalibrationStopsAndCloses()
    {
        App app = Calibrate();
        app.Post(app.Form.Close);
        Assert.True(app.Ended(5000));
    }
}
