// Stand-in for the classroom dashboard's server, and for the Creatubbles upload that it links a class to: an
// HTTP server on 127.0.0.1 that answers the SDK's requests from the classes in classes.json beside it (ids
// matched without regard to case) and keeps what it is sent. A wrong apikey or an unknown class or student gets
// an error status. Run: dotnet run --project stubs/DeskServer -- [port] [apikey]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

public class DeskServer : IDisposable
{
    public class SchoolClass
    {
        public List<string> Students { get; set; }
        public string LessonActionId { get; set; }
        public bool CreatubblesLinked { get; set; }
        public bool SubscriptionExpired { get; set; }
    }

    // What the server keeps of one student.
    public class Student
    {
        public string State;
        public string DetailedState;
        public string SaveFormat;
        public string SaveData;
        public readonly List<string> Heartbeats = new List<string>();
    }

    public readonly Dictionary<string, SchoolClass> Classes;
    public readonly List<Dictionary<string, string>> Events = new List<Dictionary<string, string>>();
    public readonly List<Dictionary<string, string>> Uploads = new List<Dictionary<string, string>>();
    public readonly HashSet<string> Tokens = new HashSet<string>();
    public readonly List<string> Requests = new List<string>();
    readonly Dictionary<string, Student> students = new Dictionary<string, Student>(StringComparer.OrdinalIgnoreCase);
    readonly string apiKey;
    readonly HttpListener listener = new HttpListener();

    public string Url { get; private set; }

    // Port 0 takes a free port.
    public DeskServer(int port, string apiKey)
    {
        this.apiKey = apiKey;
        string data = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "classes.json"));
        Classes = new Dictionary<string, SchoolClass>(
            JsonSerializer.Deserialize<Dictionary<string, SchoolClass>>(data), StringComparer.OrdinalIgnoreCase);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(Listen);
    }

    public static void Main(string[] args)
    {
        var server = new DeskServer(args.Length > 0 ? int.Parse(args[0]) : 5080, args.Length > 1 ? args[1] : "demo");
        Console.WriteLine("DeskServer listening on " + server.Url + " (Creatubbles upload: " + server.Url + "/creatubbles/upload)");
        Thread.Sleep(Timeout.Infinite);
    }

    public Student StudentOf(string classId, string studentId)
    {
        lock (students)
        {
            Student student;
            if (!students.TryGetValue(classId + "/" + studentId, out student))
            {
                student = students[classId + "/" + studentId] = new Student();
            }
            return student;
        }
    }

    async Task Listen()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            Serve(context);
        }
    }

    void Serve(HttpListenerContext context)
    {
        NameValueCollection fields = HttpUtility.ParseQueryString(context.Request.Url.Query);
        if (context.Request.HttpMethod == "POST")
        {
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                fields.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
            }
        }
        int status = 200;
        string answer;
        lock (students)
        {
            Requests.Add(context.Request.Url.AbsolutePath);
            answer = Answer(context.Request.Url.AbsolutePath, fields, ref status);
        }
        Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " classid=" + fields["classid"]
            + " studentid=" + fields["studentid"] + " -> " + status);
        byte[] body = Encoding.UTF8.GetBytes(answer);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    string Answer(string path, NameValueCollection fields, ref int status)
    {
        if (path == "/creatubbles/upload")
        {
            if (fields["token"] == null || !Tokens.Contains(fields["token"]))
            {
                status = 401;
                return "{\"error\":\"unknown token\"}";
            }
            Uploads.Add(ToDictionary(fields));
            return "{}";
        }
        if (fields["apikey"] != apiKey)
        {
            status = 401;
            return "{\"error\":\"wrong apikey\"}";
        }
        if (path == "/api/track")
        {
            Events.Add(ToDictionary(fields));
            return "{}";
        }
        SchoolClass schoolClass;
        string classId = fields["classid"] ?? string.Empty;
        string studentId = fields["studentid"] ?? string.Empty;
        if (!Classes.TryGetValue(classId, out schoolClass)
            || !schoolClass.Students.Exists(s => s.Equals(studentId, StringComparison.OrdinalIgnoreCase)))
        {
            status = 404;
            return "{\"error\":\"unknown class or student\"}";
        }
        Student student = StudentOf(classId, studentId);
        var answer = new Dictionary<string, object>();
        switch (path)
        {
            case "/api/validate":
                answer["login_message"] = "Welcome, " + studentId + "!";
                answer["login_message_html"] = "<b>Welcome, " + studentId + "!</b>";
                answer["subscription"] = new Dictionary<string, object>
                {
                    { "subscription_exists", true },
                    { "subscription_expired", schoolClass.SubscriptionExpired },
                    { "subscription_expired_message", schoolClass.SubscriptionExpired ? "The class's subscription has expired." : string.Empty }
                };
                answer["student"] = new Dictionary<string, object> { { "teacher_creatubbles_linked", schoolClass.CreatubblesLinked } };
                if (schoolClass.LessonActionId != null)
                {
                    answer["lessonActionId"] = schoolClass.LessonActionId;
                }
                if (student.SaveData != null)
                {
                    answer["gameSave"] = new Dictionary<string, object> { { "format", student.SaveFormat }, { "saveData", student.SaveData } };
                }
                break;
            case "/api/playing_game":
                student.Heartbeats.Add(fields["startup"]);
                if (schoolClass.LessonActionId != null)
                {
                    answer["lessonActionId"] = schoolClass.LessonActionId;
                }
                break;
            case "/api/update_state":
                student.State = fields["state"];
                break;
            case "/api/update_state_detailed":
                student.DetailedState = fields["state"];
                break;
            case "/api/upload_cloud_save":
                student.SaveFormat = fields["format"];
                student.SaveData = fields["savedata"];
                break;
            case "/api/get_student_creatubbles_token":
                if (!schoolClass.CreatubblesLinked)
                {
                    status = 404;
                    return "{\"error\":\"the teacher has not linked Creatubbles\"}";
                }
                string token = Guid.NewGuid().ToString("N");
                Tokens.Add(token);
                answer["creatubbles_token"] = token;
                answer["creatubbles_class_gallery_id"] = "gallery-" + classId.ToLowerInvariant();
                break;
            default:
                status = 404;
                return "{\"error\":\"not found\"}";
        }
        return JsonSerializer.Serialize(answer);
    }

    static Dictionary<string, string> ToDictionary(NameValueCollection fields)
    {
        var dictionary = new Dictionary<string, string>();
        foreach (string key in fields.AllKeys)
        {
            dictionary[key] = fields[key];
        }
        return dictionary;
    }

    public void Dispose()
    {
        listener.Close();
    }
}
