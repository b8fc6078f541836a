fx_version 'cerulean'
game 'gta5'

server_script 'Server.net.dll'
