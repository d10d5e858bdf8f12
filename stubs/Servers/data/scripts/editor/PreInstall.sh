# PreInstall (Editor): běží před stažením, kdy instalace může vyprázdnit složku; hodnotu DB_HOST zapíše do nadřazené složky.
echo "DB_HOST=$DB_HOST" > "$(dirname "$INSTALLATION_DIR")/editor-preinstall.txt"
