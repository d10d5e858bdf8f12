# PostUpdate (Editor): nastaví spustitelnost editor.sh a zapíše postupdate.txt.
chmod +x editor.sh
echo "INSTALLATION_DIR=$INSTALLATION_DIR" > postupdate.txt
