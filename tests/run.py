# Starts the built programs in out/ as a user does, under the X display that xvfb-run gives, each in
# a temporary folder. Run from the project root with Debian's python3 (it has python3-xlib).
import os, shutil, socket, subprocess, sys, tempfile, time, urllib.request
from Xlib import X, display
from Xlib.protocol import event

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
OUT, STUBS = os.path.join(ROOT, "out"), os.path.join(ROOT, "stubs")
results, procs = [], []
xd = display.Display()

def test(fn):
    try:
        fn(); results.append(True); print("PASS", fn.__name__)
    except Exception as ex:
        results.append(False); print("FAIL", fn.__name__, repr(ex))
    for p in procs: p.kill()
    return fn

def start(name, *args, **kw):
    procs.append(subprocess.Popen(["mono", os.path.join(kw.pop("dir", OUT), name)] + [str(a) for a in args], **kw))
    return procs[-1]

def until(cond, secs=30):
    end = time.time() + secs
    while time.time() < end:
        if cond(): return True
        time.sleep(0.3)
    return False

def windows(title):
    ids = subprocess.run(["xdotool", "search", "--onlyvisible", "--name", title], capture_output=True, text=True).stdout.split()
    return [xd.create_resource_object("window", int(i)) for i in ids]

def close(title):  # what a window manager's close button sends
    for w in windows(title):
        msg = [xd.intern_atom("WM_DELETE_WINDOW"), X.CurrentTime, 0, 0, 0]
        w.send_event(event.ClientMessage(window=w, client_type=xd.intern_atom("WM_PROTOCOLS"), data=(32, msg)))
    xd.flush()

def answers(port, path=""):
    try:
        return urllib.request.build_opener(urllib.request.ProxyHandler({})).open("http://127.0.0.1:%d/%s" % (port, path), timeout=2).status == 200
    except OSError:
        return False

def free_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0)); return s.getsockname()[1]

def launcher(port, title):
    return start("GroovePressing.exe", "--port", port, "--title", title, cwd=tempfile.mkdtemp())

@test
def J1_window_shows_page_of_running_server():
    port, log = free_port(), tempfile.mktemp()
    start("GrooveServer.exe", "--port", port, stdout=open(log, "w"))
    assert until(lambda: answers(port)), "server did not start"
    app = launcher(port, "GP J1 window")
    assert until(lambda: windows("^GP J1 window$")), "no window"
    # this test's probe, the launcher's probe, then the web view's fetch
    assert until(lambda: open(log).read().count("GET /") >= 3), open(log).read()
    close("^GP J1 window$")
    assert app.wait(30) == 0
    assert answers(port), "a server the launcher did not start was stopped"

@test
def J2_starts_and_stops_its_own_server():
    port = free_port()
    app = launcher(port, "GP J2 window")
    assert until(lambda: windows("^GP J2 window$")), "no window"
    assert answers(port), "server not started"
    # about 64 KB of request lines on the server's output, more than a pipe holds unread
    for n in range(2500): assert answers(port, "api/songs/%06d/cover.jpg" % n), "server stuck after %d requests" % n
    close("^GP J2 window$")
    assert app.wait(30) == 0
    assert until(lambda: not answers(port), 10), "server still running"

def uninstall(keys, *args, path=STUBS):
    tmp = tempfile.mkdtemp()
    home, work, inst = (os.path.join(tmp, d) for d in ("home", "work", "inst"))
    shutil.copytree(OUT, inst)
    paths = [os.path.join(home, "Desktop", "Groove Pressing.lnk"), os.path.join(work, "Groove Pressing"),
             os.path.join(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/groovepressing")]
    for p in paths[1:]: os.makedirs(p)
    os.makedirs(os.path.dirname(paths[0])); open(paths[0], "w").close()
    env = dict(os.environ, HOME=home, PATH=path + ":" + os.environ["PATH"].replace(STUBS + ":", ""))
    app = start("uninst.exe", *args, dir=inst, cwd=work, env=env)
    for key in keys:
        assert until(lambda: windows("^Groove Pressing$")), "no message box"
        subprocess.run(["xdotool", "key", key])
        until(lambda: not windows("^Groove Pressing$"), 5)
    return app.wait(30), paths, inst

@test
def J6_confirmed_removes_everything():
    code, paths, inst = uninstall(["Return", "Return"])
    assert code == 0, code
    assert not any(os.path.exists(p) for p in paths), [p for p in paths if os.path.exists(p)]
    assert until(lambda: not os.path.exists(inst), 10), "install folder stays"

@test
def J6_answered_no_removes_nothing():
    code, paths, inst = uninstall(["Escape"])
    assert code == 2, code
    time.sleep(3)
    assert all(os.path.exists(p) for p in paths + [inst])

@test
def J6_quiet_without_shell_shows_error():
    code, paths, inst = uninstall(["Return"], "/quiet", path="/nonexistent")
    assert code == 1, code
    assert os.path.exists(inst)

print("%d passed, %d failed" % (results.count(True), results.count(False)))
sys.exit(0 if all(results) else 1)
