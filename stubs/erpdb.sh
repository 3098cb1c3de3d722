#!/usr/bin/env bash
# 替身：ERP 数据库（SQL Server）由 MariaDB 代替。
#   erpdb.sh start  在 127.0.0.1:3307 启动 MariaDB（数据目录 stubs/erpdb/），建库 erp 与用户，重新载入 erp.sql
#   erpdb.sh stop   停止它
#   erpdb.sh test   构建并运行全部测试：数据库与测试用同一个 faketime 偏移，避开 DBA 时段与 3 点的日志清理
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=$here/erpdb
sock=$dir/mysqld.sock
offset=+0
root() { mariadb --no-defaults -S "$sock" -uroot "$@"; }

start() {
  if ! root -e "select 1" >/dev/null 2>&1; then
    rm -rf "$dir"; mkdir -p "$dir"
    mariadb-install-db --no-defaults --datadir="$dir/data" --user=root --auth-root-authentication-method=normal \
      --skip-test-db --lower-case-table-names=1 >"$dir/install.log" 2>&1
    faketime -f "$offset" mariadbd --no-defaults --datadir="$dir/data" --user=root --bind-address=127.0.0.1 --port=3307 \
      --socket="$sock" --pid-file="$dir/mysqld.pid" --log-error="$dir/error.log" --lower-case-table-names=1 \
      --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
      --sql-mode=STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION,NO_BACKSLASH_ESCAPES >/dev/null 2>&1 &
    for _ in $(seq 60); do root -e "select 1" >/dev/null 2>&1 && break; sleep 0.5; done
  fi
  root -e "DROP DATABASE IF EXISTS erp; CREATE DATABASE erp;
    CREATE USER IF NOT EXISTS 'erp'@'127.0.0.1' IDENTIFIED BY 'erp'; GRANT ALL ON erp.* TO 'erp'@'127.0.0.1';"
  root erp < "$here/erp.sql"
}

stop() {
  root -e "shutdown" >/dev/null 2>&1 || true
  for _ in $(seq 60); do [ -S "$sock" ] || break; sleep 0.5; done
}

case "${1:-}" in
start) start ;;
stop) stop ;;
test)
  # 周三、周日 0–8 点和每天 2–3 点时，把时钟拨回 10 小时。
  dow=$(date +%u); hour=$((10#$(date +%H)))
  if { { [ "$dow" = 3 ] || [ "$dow" = 7 ]; } && [ "$hour" -le 8 ]; } || [ "$hour" = 2 ] || [ "$hour" = 3 ]; then offset=-10h; fi
  stop; start
  dotnet build "$here/../DordaNia.sln"
  rc=0; LANG=zh_CN.UTF-8 DOTNET_CLI_UI_LANGUAGE=en faketime -f "$offset" dotnet test "$here/../DordaNia.sln" --no-build || rc=$?
  stop
  exit $rc
  ;;
*) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
