#!/usr/bin/env bash
# Starts the test hosts on loopback: PostgreSQL (5432) and MariaDB (3306), each with the user
# calsavo (password calsavo) and the databases calsavo_a and calsavo_b, and writes their
# connection strings to /tmp/calsavo-hosts.env (sourced by .ci/run). Safe to run again.
set -e
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | tail -1)
PGDATA=/tmp/calsavo-pg
MYDATA=/tmp/calsavo-mariadb

if ! pg_isready -q -h 127.0.0.1 -p 5432; then
  rm -rf "$PGDATA"; mkdir -p "$PGDATA"; chown postgres "$PGDATA"
  su postgres -c "$PGBIN/initdb -D $PGDATA -U postgres -A scram-sha-256 --pwfile=<(echo postgres)" >/dev/null
  # the superuser is trusted on loopback, so server discovery can read the version as it does on a fresh install
  sed -i '1i host all postgres 127.0.0.1/32 trust' "$PGDATA/pg_hba.conf"
  su postgres -c "$PGBIN/pg_ctl -D $PGDATA -o '-h 127.0.0.1 -p 5432 -k /tmp' -l $PGDATA/server.log start -w" >/dev/null
  export PGPASSWORD=postgres
  psql -q -h 127.0.0.1 -U postgres -c "CREATE USER calsavo PASSWORD 'calsavo'"
  for db in calsavo_a calsavo_b; do psql -q -h 127.0.0.1 -U postgres -c "CREATE DATABASE $db OWNER calsavo"; done
fi

if ! mariadb-admin --protocol=TCP -h 127.0.0.1 -P 3306 -u calsavo -pcalsavo ping >/dev/null 2>&1; then
  rm -rf "$MYDATA"; mkdir -p "$MYDATA"; chown mysql "$MYDATA"
  mariadb-install-db --datadir="$MYDATA" --user=mysql --auth-root-authentication-method=socket >/dev/null
  (mariadbd --datadir="$MYDATA" --user=mysql --bind-address=127.0.0.1 --port=3306 \
      --socket="$MYDATA/mysqld.sock" --pid-file="$MYDATA/mysqld.pid" --log-error="$MYDATA/error.log" &) 
  for _ in $(seq 60); do mariadb-admin --socket="$MYDATA/mysqld.sock" ping >/dev/null 2>&1 && break; sleep 1; done
  mariadb --socket="$MYDATA/mysqld.sock" -e "DROP USER IF EXISTS ''@'localhost'; DROP USER IF EXISTS ''@'$(hostname)';
    CREATE USER 'calsavo'@'%' IDENTIFIED BY 'calsavo'; CREATE DATABASE calsavo_a; CREATE DATABASE calsavo_b;
    GRANT ALL ON calsavo_a.* TO 'calsavo'@'%'; GRANT ALL ON calsavo_b.* TO 'calsavo'@'%';"
fi

cat > /tmp/calsavo-hosts.env <<ENV
export CALSAVO_TEST_POSTGRESQL="Host=127.0.0.1;Port=5432;Username=calsavo;Password=calsavo"
export CALSAVO_TEST_MARIADB="Server=127.0.0.1;Port=3306;User ID=calsavo;Password=calsavo"
ENV
