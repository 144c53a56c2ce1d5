import shutil

from conftest import make_app, run, run_to_error


def tables(db):
    return {r[0] for r in db.execute("select name from sqlite_master where type in ('table', 'view')")}


def test_check_sqlserver(sqlserver, tmp_path):
    code, _ = run('-check-sqlserver', *sqlserver.args, '-target=' + str(tmp_path))
    assert code == 0


def test_check_sqlserver_wrong_password_is_shown_until_closed(sqlserver, tmp_path):
    args = [a for a in sqlserver.args if not a.startswith('-db-password')]
    code, err = run_to_error('Login failed', '-check-sqlserver', *args, '-db-password=wrong', '-target=' + str(tmp_path))
    assert code != 0
    assert 'Login failed' in err


def test_db_create_with_data_folder(sqlserver, tmp_path):
    app = make_app(tmp_path / 'app')
    data = tmp_path / 'data'
    data.mkdir()
    code, _ = run('-db-create', *sqlserver.args, '-db-name=Sib', '-db-data=' + str(data), '-target=' + str(app))
    assert code == 0
    assert [p.name for p in data.iterdir()] == ['Sib.mdf']
    assert {'IDGuide', 'VersionInfo'} <= tables(sqlserver.database('Sib'))
    att = sqlserver.database('Sib_Att')
    assert {'Attachment', 'IDGuide'} <= tables(att)
    assert att.execute("select count(*) from __procedures where name = 'NewObjectID'").fetchone()[0] == 1


def test_db_update_creates_missing_table(sqlserver, tmp_path):
    app = make_app(tmp_path / 'app')
    assert run('-db-create', *sqlserver.args, '-db-name=Sib', '-target=' + str(app))[0] == 0
    sqlserver.database('Sib').execute('drop table VersionInfo')
    code, _ = run('-db-update', *sqlserver.args, '-db-name=Sib', '-target=' + str(app))
    assert code == 0
    assert 'VersionInfo' in tables(sqlserver.database('Sib'))


def test_db_restore_from_backup(sqlserver, tmp_path):
    app = make_app(tmp_path / 'app')
    assert run('-db-create', *sqlserver.args, '-db-name=Sib', '-target=' + str(app))[0] == 0
    db = sqlserver.database('Sib')
    db.execute("insert into VersionInfo values (7, 1, 'backed up', '2026-01-02 03:04:05.000')")
    db.commit()
    (app / 'update').mkdir()
    shutil.copy(db.execute('pragma database_list').fetchone()[2], app / 'update' / 'sib.bak')
    code, _ = run('-db-restore-file=sib.bak', *sqlserver.args, '-db-name=Restored', '-target=' + str(app))
    assert code == 0
    assert sqlserver.database('Restored').execute('select Name from VersionInfo where ID = 7').fetchone() == ('backed up',)
    assert sqlserver.database('Restored_Att') is not None
