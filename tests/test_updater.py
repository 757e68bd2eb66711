# Drives the built Updater.exe under Mono in an X display (xvfb-run) against stubs/patch_server.py.
# What the program shows is read from the X window tree, one named window per control,
# and the progress bar from the screen.
import hashlib, os, re, shutil, socket, subprocess, sys, time
import pytest
from Xlib import X, display

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "src", "bin", "Release", "net48", "Updater.exe")
DONE = "Güncelleme tamamlandı"
UP_TO_DATE = "Oyun güncel. İyi oyunlar!"


def md5(data):
    return hashlib.md5(data).hexdigest()


def wait(pred, timeout=20):
    end = time.time() + timeout
    while time.time() < end:
        value = pred()
        if value:
            return value
        time.sleep(0.2)
    raise AssertionError("timed out; windows: %s" % [w[1] for w in windows()])


def xtree():
    return subprocess.run(["xwininfo", "-root", "-tree"], capture_output=True, text=True).stdout


def windows():
    return [(m[1], m[2], int(m[3]), int(m[4]))
            for m in re.finditer(r'(0x[0-9a-f]+) "(.*)": \(.*\)\s+\d+x\d+\+-?\d+\+-?\d+\s+\+(-?\d+)\+(-?\d+)', xtree())]


def shown(text):
    return wait(lambda: [w for w in windows() if text in w[1]])


def bar():
    """Share of the progress bar (488x22 at 16,102 in Program.cs) drawn in blue blocks."""
    x, y = map(int, re.search(r"488x22\+16\+102\s+\+(\d+)\+(\d+)", xtree()).groups())
    row = display.Display().screen().root.get_image(x, y + 11, 488, 1, X.ZPixmap, 0xffffffff).data
    blue = [i for i in range(488) if row[4 * i] > 2 * row[4 * i + 2] + 50]
    return (blue[-1] + 1) / 488 if blue else 0


def click(name):
    _, _, x, y = shown(name)[0]
    subprocess.run(["xdotool", "mousemove", str(x + 10), str(y + 10), "click", "1"], check=True)


class Server:
    def __init__(self, folder, *options, port=None, stub=True):
        if port is None:
            with socket.socket() as s:
                s.bind(("127.0.0.1", 0))
                port = s.getsockname()[1]
        self.port, self.folder, self.log = port, str(folder), str(folder) + ".log"
        self.command = ([sys.executable, os.path.join(ROOT, "stubs", "patch_server.py"), self.folder, str(port), *options]
                        if stub else [sys.executable, "-m", "http.server", "-b", "127.0.0.1", "-d", self.folder, str(port)])

    def start(self):
        self.proc = subprocess.Popen(self.command, stderr=open(self.log, "w"))
        wait(lambda: socket.socket().connect_ex(("127.0.0.1", self.port)) == 0)
        return self

    def gets(self, path):
        return open(self.log).read().count("GET " + path)


@pytest.fixture
def run(tmp_path):
    procs = []

    def start(server, cfg=None):
        game = tmp_path / "game"
        game.mkdir(exist_ok=True)
        shutil.copy(EXE, game / "Updater.exe")
        (game / "updater.cfg").write_text(cfg or "url=http://127.0.0.1:%d/\n" % server.port)
        procs.append(subprocess.Popen(["mono", str(game / "Updater.exe")], cwd=game))
        return game, procs[-1]

    yield start
    subprocess.run(["pkill", "-f", str(tmp_path)])
    for p in procs:
        p.wait(10)


def folder(tmp_path, files):
    root = tmp_path / "server"
    for rel, data in files.items():
        (root / rel).parent.mkdir(parents=True, exist_ok=True)
        (root / rel).write_bytes(data)
    return root


def test_start_downloads_into_game_folder_by_url_from_cfg(tmp_path, run):
    server = Server(folder(tmp_path, {"a.txt": b"hello", "data/b.bin": b"\0\1" * 70000})).start()
    game, _ = run(server, "# ayar\nURL= http://127.0.0.1:%d\n" % server.port)
    shown(DONE + " (2 dosya). İyi oyunlar!")
    wait(lambda: bar() > 0.95)
    assert (game / "a.txt").read_bytes() == b"hello"
    assert (game / "data" / "b.bin").read_bytes() == b"\0\1" * 70000
    assert not list(game.rglob("*.uy2tmp"))


def test_check_fetches_only_changed_files_and_keeps_cache(tmp_path, run):
    files = {"same.txt": b"same", "size.txt": b"new size", "md5.txt": b"abcd", "keep.ini": b"server", "gone.txt": b"x"}
    server = Server(folder(tmp_path, files), "--only-exist", "keep.ini").start()
    game = tmp_path / "game"
    game.mkdir()
    for rel, data in {"same.txt": b"same", "size.txt": b"old", "md5.txt": b"abce", "keep.ini": b"mine"}.items():
        (game / rel).write_bytes(data)
    _, first = run(server)
    shown(DONE + " (3 dosya)")
    assert server.gets("/files/" + md5(b"same")) == 0 and server.gets("/files/" + md5(b"server")) == 0
    assert (game / "keep.ini").read_bytes() == b"mine"
    assert all((game / rel).read_bytes() == files[rel] for rel in ["size.txt", "md5.txt", "gone.txt"])
    cache = (game / ".uy2patch_t1").read_text()
    assert "md5.txt\t4\t" in cache and md5(b"abcd") in cache
    click("Çıkış")
    first.wait(10)
    # same size and time as in the cache: the cached md5 is taken, the file is not read again
    stat = os.stat(game / "md5.txt")
    (game / "md5.txt").write_bytes(b"zzzz")
    os.utime(game / "md5.txt", ns=(stat.st_atime_ns, stat.st_mtime_ns))
    run(server)
    shown(UP_TO_DATE)


def test_broken_manifest(tmp_path, run):
    server = Server(folder(tmp_path, {"manifest.txt": b"<html>not found</html>"}), stub=False).start()
    run(server)
    shown("Hata: Geçersiz manifest.")


def test_path_outside_game_folder_is_refused(tmp_path, run):
    manifest = "UY2PATCH 1\nF\t%s\t12\ta.txt\nF\t%s\t4\t../evil.txt\n" % (md5(b"a" * 12), md5(b"evil"))
    server = Server(folder(tmp_path, {"manifest.txt": manifest.encode(), "files/" + md5(b"evil"): b"evil"}), stub=False).start()
    run(server)
    shown("Hata: Geçersiz dosya yolu: ../evil.txt")
    wait(lambda: abs(bar() - 0.75) < 0.03)  # the check's progress counts the bytes of a.txt only
    assert not (tmp_path / "evil.txt").exists()


def test_corrupt_download_is_retried_then_refused(tmp_path, run):
    manifest = "UY2PATCH 1\nF\t%s\t4\tf.txt\n" % md5(b"good")
    server = Server(folder(tmp_path, {"manifest.txt": manifest.encode(), "files/" + md5(b"good"): b"bad!"}), stub=False).start()
    game, _ = run(server)
    shown("Hata: İndirilen dosya bozuk: f.txt")
    assert server.gets("/files/" + md5(b"good")) == 3
    assert not (game / "f.txt").exists() and not (game / "f.txt.uy2tmp").exists()


def test_self_update_swaps_exe_and_restarts(tmp_path, run):
    new = open(EXE, "rb").read() + b"new build"
    server = Server(folder(tmp_path, {"Updater.exe": new, "a.txt": b"a"})).start()
    game, first = run(server)
    first.wait(20)
    shown(DONE + " (1 dosya)")
    assert (game / "Updater.exe").read_bytes() == new
    assert not (game / "Updater.exe.old").exists() and not (game / "Updater.exe.uy2tmp").exists()


def game_exe(game, name):
    subprocess.run(["cc", "-o", str(game / name), os.path.join(ROOT, "stubs", "game.c")], check=True)


def test_refuses_while_game_runs(tmp_path, run):
    server = Server(folder(tmp_path, {"a.txt": b"a"}), "--exe", "Oyun.exe").start()
    game = tmp_path / "game"
    game.mkdir()
    game_exe(game, "Oyun.exe")
    subprocess.Popen([str(game / "Oyun.exe")], cwd=game)
    wait(lambda: (game / "game-started").exists())
    run(server)
    shown("Oyun açık.")
    shown("Tekrar Dene")
    assert not (game / "a.txt").exists()


def test_start_game_button(tmp_path, run):
    server = Server(folder(tmp_path, {})).start()
    game, proc = run(server)
    shown(UP_TO_DATE)
    click("Oyunu Başlat")  # no game exe yet: a message box says so
    click("OK")
    game_exe(game, "Moscow2 Client.exe")
    click("Oyunu Başlat")
    assert wait(lambda: (game / "game-started").exists() and (game / "game-started").read_text()) == str(game) + "\n"
    assert proc.wait(10) == 0


def test_retry_after_server_was_down(tmp_path, run):
    server = Server(folder(tmp_path, {"a.txt": b"a"}))
    game, _ = run(server)
    shown("Sunucuya bağlanılamadı")
    server.start()
    click("Tekrar Dene")
    shown(DONE + " (1 dosya)")
    assert (game / "a.txt").read_bytes() == b"a"


def test_exit_button_closes(tmp_path, run):
    _, proc = run(Server(folder(tmp_path, {})).start())
    shown(UP_TO_DATE)
    click("Çıkış")
    assert proc.wait(10) == 0
