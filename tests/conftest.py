"""Runs Updater.exe with Mono as a user would, on the X display that xvfb-run gives the tests."""
import json
import shutil
import socket
import sqlite3
import subprocess
import sys
import time
import zipfile
from pathlib import Path
from types import SimpleNamespace

import pytest

ROOT = Path(__file__).resolve().parent.parent
UPDATER = ROOT / 'src' / 'bin' / 'Release' / 'Updater.exe'
ASSEMBLIES = [ROOT / 'stubs' / name / 'bin' / 'Release' / (name + '.dll')
              for name in ('Solvorio.AccessControl', 'Solvorio.Common')]
APP_CONFIG = """<configuration>
  <Assemblies>
    <Assembly name="Solvorio.Common" />
    <Assembly name="Solvorio.AccessControl" class="Solvorio.AccessControl.AccessMg" />
  </Assemblies>
</configuration>
"""
PASSWORD = 'Secret#1'


def find_window(name, timeout=60):
    """Waits for a visible window whose name matches the regular expression; returns its id."""
    end = time.time() + timeout
    while time.time() < end:
        found = subprocess.run(['xdotool', 'search', '--onlyvisible', '--name', name],
                               capture_output=True, text=True).stdout.split()
        if found:
            return found[0]
        time.sleep(0.5)
    raise AssertionError('no window named ' + name)


def start(*args, **kwargs):
    return subprocess.Popen(['mono', str(UPDATER), *args], stdout=subprocess.PIPE,
                            stderr=subprocess.PIPE, text=True, **kwargs)


def run(*args, **kwargs):
    """Runs the updater to its end; returns (exit code, stderr)."""
    proc = start(*args, **kwargs)
    _, err = proc.communicate(timeout=180)
    return proc.returncode, err


def run_to_error(error, *args, **kwargs):
    """Runs the updater until its window shows the error, checks that it stays open, closes it;
    returns (exit code, stderr)."""
    proc = start(*args, **kwargs)
    find_window(error)
    time.sleep(1)
    assert proc.poll() is None, 'the window closed by itself'
    subprocess.run(['xdotool', 'key', 'Return'], check=True)
    _, err = proc.communicate(timeout=60)
    return proc.returncode, err


def make_app(folder):
    """An application folder as the application's package leaves it: app.config and the assemblies."""
    folder.mkdir(parents=True, exist_ok=True)
    (folder / 'app.config').write_text(APP_CONFIG)
    for assembly in ASSEMBLIES:
        shutil.copy(assembly, folder)
    return folder


@pytest.fixture
def sqlserver(tmp_path):
    """The SQL Server stand-in on a free loopback port."""
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        port = s.getsockname()[1]
    data = tmp_path / 'sqldata'
    proc = subprocess.Popen([sys.executable, str(ROOT / 'stubs' / 'sqlserver' / 'sqlserver.py'),
                             '--port', str(port), '--data', str(data), '--password', PASSWORD])
    for _ in range(100):
        try:
            socket.create_connection(('127.0.0.1', port)).close()
            break
        except OSError:
            time.sleep(0.1)

    def database(name):
        """The SQLite file that holds a database, read as the tests check what the program stored."""
        path = json.loads((data / 'catalog.json').read_text()).get(name)
        return path and sqlite3.connect(path)

    yield SimpleNamespace(args=['-db-server=127.0.0.1,%d' % port, '-db-password=' + PASSWORD],
                          database=database)
    proc.terminate()
    proc.wait()


def zip_folder(folder, zip_path):
    """An update package: the files under folder, zipped."""
    zip_path.parent.mkdir(parents=True, exist_ok=True)
    with zipfile.ZipFile(zip_path, 'w') as z:
        for file in folder.rglob('*'):
            z.write(file, file.relative_to(folder))
    return zip_path
