using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Answers map viewer requests for the game folder named by the only argument: one JSON request a
/// line on standard input, one JSON answer a line on standard output.
/// </summary>
internal static class Program
{
    private static Dictionary<string, object> Error(string code, string message)
    {
        return new Dictionary<string, object> { { "error", code }, { "message", message } };
    }

    private static void Main(string[] args)
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            object answer;
            try
            {
                Dictionary<string, object> request = (Dictionary<string, object>)json.DeserializeObject(line);
                string command = request["command"] as string, path = (string)request["path"];
                if (command == "prepare") answer = TimelineStore.Prepare(path, args[0], (Dictionary<string, object>)request["metadata"]);
                else if (command == "chunk") answer = TimelineStore.Chunk(path, request);
                else answer = Error("request-command", "The command is unknown.");
            }
            catch (TimelineStore.StoreException exception) { answer = Error(exception.Code, exception.Message); }
            catch (ReplayTimelineException exception) { answer = Error(exception.Code, exception.Message); }
            // Any other failure ends only this request.
            catch (Exception exception) { answer = Error("request-failed", exception.Message); }
            Console.WriteLine(json.Serialize(answer));
        }
    }
}
