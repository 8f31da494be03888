#!/usr/bin/env python3
"""Replacement for the fax web server of the fax-broadcasting system, which is not part of this
code. It serves on 127.0.0.1 the commands that the back-end fax service sends, in the server's
answer format, from a JSON data file that the admin edits while it runs (README.md describes it).

    python3 fax_server.py [--port 7070] [--datapath DIR] DATAFILE
"""
import argparse
import base64
import datetime
import json
import os
import shutil
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

MONITOR_SECONDS = 30
lock = threading.Lock()
sessions = {}       # session id -> the Settings block that the session saw last
handed_out = set()  # fax ids of the jobs handed out
released = set()    # fax ids of the scheduled jobs that runschedule released
print_lock = threading.Lock()


def say(line):
    """Prints one line whole, whichever request thread prints beside it."""
    with print_lock:
        print(line, flush=True)


def load():
    with open(args.datafile, encoding="utf-8") as f:
        data = json.load(f)
    if args.datapath:
        data["settings"]["paradatapath"] = args.datapath
    return data


def elements(values):
    return "".join("<%s>%s</%s>" % (k.lower(), escape(str(v)), k.lower()) for k, v in values.items())


def table(rows):
    return "<NewDataSet>%s</NewDataSet>" % "".join("<Table>%s</Table>" % elements(r) for r in rows)


def settings_xml(data):
    return "<Settings>%s</Settings>" % elements(data["settings"])


def copy_documents(data):
    """Puts the documents that the jobs name, found beside the data file, into the data path."""
    here = os.path.dirname(os.path.abspath(args.datafile))
    root = data["settings"].get("paradatapath", "")
    for job in data.get("jobs", []):
        for key, folder in (("faxfile", "Fax"), ("coverfile", "Covers")):
            source = os.path.join(here, job.get(key, ""))
            if root and job.get(key) and os.path.isfile(source):
                os.makedirs(os.path.join(root, folder), exist_ok=True)
                shutil.copy(source, os.path.join(root, folder, job[key]))


def is_released(job):
    return not job.get("schedule") or job["faxid"] in released


class Handler(BaseHTTPRequestHandler):
    def log_message(self, format, *values):
        pass

    def answer(self, code, description, content=None, cookie=None):
        body = '<?xml version="1.0" encoding="utf-8"?><BlastingFax Version="1.0"><Code>%s</Code><Description>%s</Description>' % (code, escape(description))
        if content is not None:
            body += "<Content>%s</Content>" % base64.b64encode(content.encode("utf-8")).decode("ascii")
        body = (body + "</BlastingFax>").encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        if cookie:
            self.send_header("Set-Cookie", "ASP.NET_SessionId=%s; path=/" % cookie)
        self.end_headers()
        self.wfile.write(body)

    def session(self):
        for part in self.headers.get("Cookie", "").split(";"):
            name, _, value = part.strip().partition("=")
            if name == "ASP.NET_SessionId" and value in sessions:
                return value
        return None

    def do_GET(self):
        query = {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}
        command = query.pop("cmd", "")
        data = load()
        if command == "login":
            login = data["login"]
            if query.get("userid") != login["userid"] or query.get("pwd") != login["pwd"]:
                say("login refused for %s" % query.get("userid"))
                return self.answer(401, "Login failed")
            token = uuid.uuid4().hex
            with lock:
                sessions[token] = settings_xml(data)
            say("login %s" % query.get("userid"))
            return self.answer(200, "OK", cookie=token)
        token = self.session()
        if token is None:
            return self.answer(401, "Not logged in")
        if command == "logout":
            with lock:
                sessions.pop(token, None)
            return self.answer(200, "OK")
        if command == "getfaxmodems":
            with lock:
                sessions[token] = settings_xml(data)
            say("getfaxmodems")
            return self.answer(200, "OK", "<BlastingFax>%s<FoIPs>%s</FoIPs><FaxDevices>%s</FaxDevices></BlastingFax>" % (
                settings_xml(data), table(data.get("foips", [])), table(data.get("faxdevices", []))))
        if command == "monitorchanged":
            deadline = time.time() + MONITOR_SECONDS
            while time.time() < deadline:
                current = settings_xml(load())
                with lock:
                    if sessions.get(token, current) != current:
                        sessions[token] = current
                        say("monitorchanged: settings changed")
                        return self.answer(200, "OK", "<BlastingFax>%s</BlastingFax>" % current)
                time.sleep(0.5)
            return self.answer(304, "No change")
        if command == "runschedule":
            now = datetime.datetime.now()
            with lock:
                for job in data.get("jobs", []):
                    if job.get("schedule") and datetime.datetime.strptime(job["schedule"], "%Y-%m-%d %H:%M:%S") <= now:
                        released.add(job["faxid"])
            say("runschedule")
            return self.answer(200, "OK")
        if command == "getfaxjob":
            with lock:
                for job in data.get("jobs", []):
                    if job["faxid"] not in handed_out and is_released(job) and job.get("modemid", "") in ("", query.get("modemid")):
                        handed_out.add(job["faxid"])
                        say("getfaxjob modemid=%s: fax %s" % (query.get("modemid"), job["faxid"]))
                        fields = {k: job.get(k, "") for k in ("projectid", "faxid", "phone", "faxfile", "coverfile")}
                        return self.answer(200, "OK", "<BlastingFax><FaxJob>%s</FaxJob></BlastingFax>" % elements(fields))
            return self.answer(404, "No fax job")
        if command in ("faxstatuschanged", "faxcompleted", "removefrommodemstatus"):
            say(command + " " + " ".join("%s=%s" % item for item in query.items()))
            return self.answer(200, "OK")
        return self.answer(400, "Unknown command")


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("datafile")
    parser.add_argument("--port", type=int, default=7070)
    parser.add_argument("--datapath", help="data path that overrides the data file's paradatapath")
    args = parser.parse_args()
    copy_documents(load())
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    say("fax server replacement on http://127.0.0.1:%d" % args.port)
    server.serve_forever()
