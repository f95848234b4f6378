// Stand-in for the KeyAuth licence server, for machines that cannot reach it (see the README).
// It serves http://127.0.0.1:PORT/api/1.3/, answers init with a new session and refuses every
// licence key: it never grants one. It prints each request's form fields and its JSON reply.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

internal static class KeyAuthStandIn
{
    static int Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/api/1.3/");
        listener.Start();
        HashSet<string> sessions = new HashSet<string>();
        JavaScriptSerializer json = new JavaScriptSerializer();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            Console.WriteLine(body);
            NameValueCollection form = HttpUtility.ParseQueryString(body);
            Dictionary<string, object> reply = new Dictionary<string, object>();
            reply.Add("success", false);
            if (form["type"] == "init")
            {
                if (string.IsNullOrEmpty(form["name"]) || string.IsNullOrEmpty(form["ownerid"]) || string.IsNullOrEmpty(form["ver"]))
                    reply.Add("message", "Application name, owner id and version are required.");
                else
                {
                    string session = Guid.NewGuid().ToString("N");
                    sessions.Add(session);
                    reply["success"] = true; reply.Add("message", "Initialized"); reply.Add("sessionid", session);
                }
            }
            else if (form["type"] == "license" && !sessions.Contains(form["sessionid"] ?? ""))
                reply.Add("message", "Session not found.");
            else
                reply.Add("message", "This licence server stand-in grants no key.");
            string text = json.Serialize(reply);
            Console.WriteLine(text);
            byte[] answer = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
