import os
import subprocess

from conftest import find_window, run, run_to_error, start


def test_no_arguments_shows_usage_and_does_nothing(tmp_path):
    proc = start(cwd=tmp_path)
    find_window('^OK$')
    assert proc.poll() is None
    subprocess.run(['xdotool', 'key', 'Return'], check=True)
    assert proc.wait(timeout=60) == 0
    assert os.listdir(tmp_path) == []


def test_uninstall_removes_files_and_folders(tmp_path):
    (tmp_path / 'a' / 'b').mkdir(parents=True)
    (tmp_path / 'a' / 'b' / 'file.txt').write_text('x')
    (tmp_path / 'Sib.exe').write_text('x')
    code, _ = run('-u', '-target=' + str(tmp_path))
    assert code == 0
    assert os.listdir(tmp_path) == []


def test_missing_source_folder_is_shown_until_closed(tmp_path):
    code, err = run_to_error('Source path not exists', '-from-folder=' + str(tmp_path / 'missing'),
                             '-project=p', '-target=' + str(tmp_path / 'app'))
    assert code != 0
    assert 'Source path not exists' in err
