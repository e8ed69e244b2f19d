#!/bin/bash
# Stand-in for RabbitMQ's rabbitmq-plugins.bat: hands on to Debian's rabbitmq-plugins, with the
# node name and cookie of env.bat and the enabled_plugins file under RABBITMQ_BASE.
. "$(dirname "$0")/../../../../../common.sh"
rabbit_env
exec "$RABBIT_BIN/rabbitmq-plugins" "$@"
