#!/usr/bin/env bash
# Builds APIVersion, starts it as a user does and checks each job of ../shared/jobs.md with curl.
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo || exit 1
tmp=$(mktemp -d); pasadas=0; fallidas=0
comprobar() { # nombre, obtenido, esperado
  if [ "$2" = "$3" ]; then pasadas=$((pasadas + 1)); else fallidas=$((fallidas + 1)); echo "FAIL $1: [$2] != [$3]"; fi
}
pedir() { curl -s -m 30 -w ' %{http_code}' "$@"; }
api=http://localhost:5000/api

# ReadKey needs a terminal: script gives it one, its input a FIFO that this script holds open.
mkfifo "$tmp/teclado"; exec 3<>"$tmp/teclado"
script -qfec "dotnet run --no-build --project src -- localhost,14330" /dev/null <"$tmp/teclado" >"$tmp/salida" 2>&1 &
programa=$!
for i in $(seq 60); do grep -q "Escuchando" "$tmp/salida" && break; sleep 1; done
comprobar inicio "$(grep -c 'Escuchando en http://localhost:5000/api/' "$tmp/salida")" 1

comprobar "POST sin base de datos" "$(pedir -d '{"Version": "1.0", "Notas": "x"}' $api/productos)" '{"message": "Error agregando"} 201'
# The stand-in for SQL Server starts now; the connection pool refuses new tries for 5 s after a failure.
python3 stubs/sqlserver.py 14330 "$tmp/versiones.db" &
basedatos=$!; sleep 6
largo=$(printf 'v%.0s' $(seq 60))
comprobar "POST guardado" "$(pedir -d '{"Version": "1.2", "Notas": "Primera"}' $api/productos)" '{"message": "Producto agregado"} 201'
comprobar "POST versión larga" "$(pedir -d '{"Version": "'$largo'", "Notas": "Segunda"}' $api/productos)" '{"message": "Producto agregado"} 201'
comprobar "POST sin Notas" "$(pedir -d '{"Version": "1.3"}' $api/productos)" '{"message": "Error agregando"} 201'
comprobar "POST JSON no válido" "$(pedir -d '{"Version": ' $api/productos)" '{"message": "Error agregando"} 201'
comprobar "filas guardadas" "$(sqlite3 "$tmp/versiones.db" 'SELECT version, cambios FROM versiones')" "1.2|Primera
${largo:0:50}|Segunda"

comprobar "GET id entero" "$(pedir $api/getproducto/12)" '{"message": "Producto  encontrado"} 200'
comprobar "GET id no entero" "$(pedir $api/getproducto/abc)" ' 200'
comprobar "otro método" "$(pedir -X DELETE $api/productos)" '{"message": "Ruta no encontrada"} 404'

printf x >&3
for i in $(seq 20); do kill -0 $programa 2>/dev/null || break; sleep 1; done
comprobar "parada con una tecla" "$(kill -0 $programa 2>/dev/null && echo sigue || echo terminado)" terminado
kill $programa $basedatos 2>/dev/null; rm -rf "$tmp"

echo "$pasadas passed, $fallidas failed"
[ $fallidas -eq 0 ]
