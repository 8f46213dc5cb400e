// Stand-in for Cloudflare R2 (an S3-compatible object store) in the tests and the example: the npm
// package s3rver, served over HTTPS on 127.0.0.1, with a middleware in front of it for the two
// requests of the AWS SDK that s3rver lacks. Access key and secret: S3RVER / S3RVER.
// Usage: node server.js <port> <data folder> <key.pem> <cert.pem>
'use strict';
const fs = require('fs');
const S3rver = require('s3rver');
const { DUMMY_ACCOUNT } = require('s3rver/lib/models/account');

const [port = '4568', directory = '.run/r2', key, cert] = process.argv.slice(2);
const server = new S3rver({
  address: '127.0.0.1',
  port: Number(port),
  directory,
  silent: true,
  key: fs.readFileSync(key),
  cert: fs.readFileSync(cert),
});

const owner = `<ID>${DUMMY_ACCOUNT.id}</ID><DisplayName>${DUMMY_ACCOUNT.displayName}</DisplayName>`;

server.middleware.unshift(async (ctx, next) => {
  // GET /bucket?acl (the SDK's bucket-exists check): the owner's full control for an existing
  // bucket; s3rver itself answers NoSuchBucket for a missing one.
  const bucket = /^\/([^/]+)\/?$/.exec(ctx.path);
  if (ctx.method === 'GET' && bucket && 'acl' in ctx.query && (await ctx.app.store.getBucket(bucket[1]))) {
    ctx.type = 'application/xml';
    ctx.body =
      '<?xml version="1.0" encoding="UTF-8"?>' +
      `<AccessControlPolicy xmlns="http://s3.amazonaws.com/doc/2006-03-01/"><Owner>${owner}</Owner>` +
      '<AccessControlList><Grant><Grantee xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:type="CanonicalUser">' +
      `${owner}</Grantee><Permission>FULL_CONTROL</Permission></Grant></AccessControlList></AccessControlPolicy>`;
    return;
  }
  // CopyObject: the SDK encodes the '/' of x-amz-copy-source as %2F, which s3rver does not decode.
  const copySource = ctx.headers['x-amz-copy-source'];
  if (copySource) {
    ctx.headers['x-amz-copy-source'] = copySource.replace(/%2F/gi, '/');
  }
  await next();
});

server.run().then(({ address, port }) => console.log(`R2 stand-in on https://${address}:${port}`));
