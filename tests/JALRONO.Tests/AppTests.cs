namespace JALRONO.Tests;

/// <summary>What the job tests share: running Host commands, answering the dialogs they raise, waiting on a service.</summary>
public abstract class AppTests(AppFixture app)
{
    protected static T Get<T>(Task<T> task) => task.GetAwaiter().GetResult();

    /// <summary>Runs the commands in turn; returns every screen they showed.</summary>
    protected string Run(params string[] commands)
    {
        string screen = "";
        foreach (var command in commands)
            screen += app.Do(command);
        return screen;
    }

    /// <summary>Answers every open dialog with its first choice; returns what they said.</summary>
    protected string Answer()
    {
        string said = "";
        while (app.Host.Question is { } question)
        {
            said += question.Text + "\n";
            app.Do("1");
        }
        return said;
    }
}
