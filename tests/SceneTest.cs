// Builds the example's scene and acts as its user does: one action a line, as typed into the host.
public abstract class SceneTest
{
    /// <summary>
    /// One writer serves the whole test, so it survives Reload and Run can slice it by length.
    /// </summary>
    readonly StringWriter output = new StringWriter();

    protected SceneTest() => Reload();

    protected Host Host { get; private set; }

    // Loads the scene anew, as starting the app again would.
    protected void Reload() => Host = new Host(output);

    // What the host printed for these actions.
    protected string Run(params string[] actions)
    {
        // Only what this call printed is returned.
        int start = output.GetStringBuilder().Length;
        foreach (string action in actions)
            Host.Do(action);
        return output.ToString().Substring(start);
    }

    protected string Show(string name)
    {
        string shown = Run("show " + name);
        // Drops the name, the two characters after it and the trailing newline.
        return shown.Substring(name.Length + 2, shown.Length - name.Length - 2 - Environment.NewLine.Length);
    }
}
