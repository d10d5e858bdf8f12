# PostInstall (Editor): nastaví spustitelnost editor.sh a zapíše postinstall.txt.
chmod +x editor.sh
echo "INSTALLATION_DIR=$INSTALLATION_DIR" > postinstall.txt
