#!/usr/bin/env bash
# Installs (Debian packages, as root) and starts on 127.0.0.1 what the tests need:
# MariaDB on 3306, RabbitMQ on 5672, an SMTP server (aiosmtpd) on 8025 that keeps mail in a folder,
# InfluxDB on 8086; and Mono with Xvfb for CydaNix.Controls.
set -euo pipefail
need=()
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v rabbitmq-server >/dev/null || need+=(rabbitmq-server)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || need+=(python3-aiosmtpd)
command -v influxd >/dev/null || need+=(influxdb)
command -v mono >/dev/null || need+=(mono-devel)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/tmp/zingy-mariadb.log 2>&1 &)
  for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS zingytest;
  CREATE USER IF NOT EXISTS 'zingy'@'127.0.0.1' IDENTIFIED BY 'zingy';
  CREATE USER IF NOT EXISTS 'zingy'@'localhost' IDENTIFIED BY 'zingy';
  GRANT ALL ON *.* TO 'zingy'@'127.0.0.1'; GRANT ALL ON *.* TO 'zingy'@'localhost';"

# rabbitmqctl starts epmd on every interface unless one runs already.
pgrep -x epmd >/dev/null || "$(ls -d /usr/lib/erlang/erts-*/bin | head -1)/epmd" -address 127.0.0.1 -daemon
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  export RABBITMQ_NODE_IP_ADDRESS=127.0.0.1 RABBITMQ_NODE_PORT=5672 ERL_EPMD_ADDRESS=127.0.0.1
  export RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS="-kernel inet_dist_use_interface {127,0,0,1}"
  rabbitmq-server -detached
  rabbitmqctl -q await_startup --timeout 120 >/dev/null 2>&1 || rabbitmqctl -q wait --timeout 120 /var/lib/rabbitmq/mnesia/rabbit@$(hostname -s).pid
fi

mkdir -p /tmp/zingy-mail/tmp /tmp/zingy-mail/new /tmp/zingy-mail/cur
if ! (exec 3<>/dev/tcp/127.0.0.1/8025) 2>/dev/null; then
  (/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox /tmp/zingy-mail >/tmp/zingy-smtp.log 2>&1 &)
  for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/8025) 2>/dev/null && break; sleep 1; done
fi

if ! curl -sf http://127.0.0.1:8086/ping >/dev/null 2>&1; then
  (INFLUXDB_HTTP_BIND_ADDRESS=127.0.0.1:8086 INFLUXDB_BIND_ADDRESS=127.0.0.1:8088 \
    runuser -u influxdb -- influxd -config /etc/influxdb/influxdb.conf >/tmp/zingy-influxdb.log 2>&1 &)
  for _ in $(seq 30); do curl -sf http://127.0.0.1:8086/ping >/dev/null 2>&1 && break; sleep 1; done
fi
