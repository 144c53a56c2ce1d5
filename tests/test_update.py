import subprocess
import time
from types import SimpleNamespace
from xml.etree import ElementTree

import pytest

from conftest import PASSWORD, make_app, run, run_to_error, zip_folder

SIB = 'class Sib { static void Main() { System.IO.File.WriteAllText(' \
      'System.AppDomain.CurrentDomain.BaseDirectory + "launched.txt", "yes"); } }'


@pytest.fixture
def package(tmp_path):
    """<src>/sib/app.zip: app.config, the assemblies, a file in a subfolder and Sib.exe."""
    files = make_app(tmp_path / 'package')
    (files / 'sub').mkdir()
    (files / 'sub' / 'readme.txt').write_text('one')
    (tmp_path / 'Sib.cs').write_text(SIB)
    subprocess.run(['mcs', '-out:' + str(files / 'Sib.exe'), str(tmp_path / 'Sib.cs')], check=True)
    src = tmp_path / 'src'
    zip_folder(files, src / 'sib' / 'app.zip')
    return SimpleNamespace(files=files, src=src)


def first_install(sqlserver, package, target, *args):
    code, err = run('-from-folder=' + str(package.src), '-project=sib', '-target=' + str(target), *sqlserver.args,
                    '-db-name=Sib', '-db-create', '-culture=en', *args)
    assert code == 0, err


def wait_for(path):
    for _ in range(60):
        if path.exists():
            return True
        time.sleep(0.5)
    return False


def test_first_install_from_folder(sqlserver, package, tmp_path):
    target = tmp_path / 'target'
    first_install(sqlserver, package, target)

    assert (target / 'sub' / 'readme.txt').read_text() == 'one'
    assert (target / 'Sib.exe').read_bytes() == (package.files / 'Sib.exe').read_bytes()
    assert not (target / 'update').exists()
    config = (target / 'app.config').read_text()
    assert PASSWORD not in config
    database = ElementTree.fromstring(config).find('Database').attrib
    assert database['server'] == sqlserver.args[0].split('=')[1] and database['name'] == 'Sib' and database['password']
    application = ElementTree.fromstring(config).find('Application').attrib
    assert application['culture'] == 'en' and application['updated']
    version = sqlserver.database('Sib').execute('select ID from VersionInfo').fetchall()
    assert len(version) == 1
    att = sqlserver.database('Sib_Att').execute('select ListID, Name, FileExtension, Data from Attachment').fetchall()
    assert att == [(version[0][0], 'app', '.zip', (package.src / 'sib' / 'app.zip').read_bytes())]
    log = (target / 'Updater.log').read_text()
    for file in package.files.rglob('*.*'):
        assert str(target / file.relative_to(package.files)) in log


def test_second_run_installs_changed_file_and_keeps_settings(sqlserver, package, tmp_path):
    target = tmp_path / 'target'
    first_install(sqlserver, package, target)
    config = (target / 'app.config').read_text()
    (package.files / 'sub' / 'readme.txt').write_text('two')
    zip_folder(package.files, package.src / 'sib' / 'app.zip')

    code, err = run('-from-folder=' + str(package.src), '-project=sib', '-target=' + str(target))
    assert code == 0, err
    assert (target / 'sub' / 'readme.txt').read_text() == 'two'
    assert ElementTree.fromstring((target / 'app.config').read_text()).find('Database').attrib == \
        ElementTree.fromstring(config).find('Database').attrib
    versions = [r[0] for r in sqlserver.database('Sib').execute('select ID from VersionInfo order by ID')]
    assert len(versions) == 2
    assert sqlserver.database('Sib_Att').execute('select ListID from Attachment').fetchall() == [(versions[1],)]


def test_from_db_installs_newest_version(sqlserver, package, tmp_path):
    first_install(sqlserver, package, tmp_path / 'target')
    other = tmp_path / 'other'
    other.mkdir()
    (other / 'app.config').write_bytes((tmp_path / 'target' / 'app.config').read_bytes())

    code, err = run('-from-db', '-target=' + str(other))
    assert code == 0, err
    assert (other / 'sub' / 'readme.txt').read_text() == 'one'
    assert (other / 'Solvorio.AccessControl.dll').exists()


def test_launch_and_force_start_the_application(sqlserver, package, tmp_path):
    target = tmp_path / 'target'
    first_install(sqlserver, package, target, '-launch=Sib.exe')
    assert wait_for(target / 'launched.txt')

    (target / 'launched.txt').unlink()
    (target / 'Sib.exe').unlink()
    code, err = run('-force', '-target=' + str(target))
    assert code == 0, err
    assert wait_for(target / 'launched.txt')
    assert (target / 'Sib.exe').exists()


def test_nothing_to_update_is_shown_until_closed(sqlserver, package, tmp_path):
    target = tmp_path / 'target'
    first_install(sqlserver, package, target)
    (tmp_path / 'empty' / 'sib').mkdir(parents=True)

    code, err = run_to_error('Update not found', '-from-folder=' + str(tmp_path / 'empty'), '-project=sib',
                             '-target=' + str(target))
    assert code != 0
    assert 'Update not found' in err
