#!/bin/bash
# Stand-in for RabbitMQ's rabbitmq-service.bat: 'install' adds the service RABBITMQ_SERVICENAME
# (RabbitMQ when env.bat sets none) with erlsrv.exe, carrying the variables of env.bat and the cookie; 'remove' removes it.
. "$(dirname "$0")/../../../../../common.sh"
RABBITMQ_SERVICENAME=${RABBITMQ_SERVICENAME:-RabbitMQ}
erlsrv=$(ls "$ERLANG_HOME"/erts-*/bin/erlsrv.exe | tail -1)
case $1 in
    install)
        exec "$erlsrv" add "$RABBITMQ_SERVICENAME" \
            -e "RABBITMQ_BASE=$RABBITMQ_BASE" -e "RABBITMQ_CONFIG_FILE=$RABBITMQ_CONFIG_FILE" \
            -e "RABBITMQ_DIST_PORT=$RABBITMQ_DIST_PORT" -e "RABBITMQ_NODENAME=$RABBITMQ_NODENAME" \
            -args "$RABBITMQ_SERVER_ADDITIONAL_ERL_ARGS" ;;
    remove) exec "$erlsrv" remove "$RABBITMQ_SERVICENAME" ;;
    *) echo "rabbitmq-service.bat stand-in: unknown command $1" >&2; exit 1 ;;
esac
