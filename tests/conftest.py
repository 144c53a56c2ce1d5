"""Runs Updater.exe with Mono as a user would, on the X display that xvfb-run gives the tests."""
import subprocess
import time
from pathlib import Path

import pytest

ROOT = Path(__file__).resolve().parent.parent
UPDATER = ROOT / 'src' / 'bin' / 'Release' / 'Updater.exe'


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
